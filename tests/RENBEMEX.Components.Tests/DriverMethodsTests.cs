/*
 * Checks that the DriverMethods writers append to their log files, by noting each file's length
 * first and reading only what was added through Peer.Tail. The byte log gets a timestamped header
 * with tag and hash code, then a comma-ended line of bytes. An empty array and null add nothing,
 * so the split gives five elements.
 */
using System;
using System.IO;
using RENBEMEX.Components.Common;
using Xunit;

namespace RENBEMEX.Components.Tests
{
	public class DriverMethodsTests
	{
		[Fact]
		public void WritersAppendTheirLines()
		{
			string nl = Environment.NewLine;
			string[] files = {"BYTES.Log", DriverMethods.LOG_MSGNO_FILENAME, DriverMethods.LOG_MSGBYTE_FILENAME};
			long[] lengths = new long[3];
			for (int i = 0; i < 3; i++)
				lengths[i] = new FileInfo(files[i]).Length;
			DriverMethods.WriteBytes(new byte[] {1, 200}, 7, "bad");
			DriverMethods.WriteBytes(new byte[0], 8);
			DriverMethods.WriteBytes(null, 9);
			DriverMethods.WriteBytes(new byte[] {3}, 10);
			DriverMethods.WriteNoMessagesFile("12");
			DriverMethods.WriteByteMessagesFile("345");
			string[] lines = Peer.Tail(files[0], lengths[0]).Split(nl);
			string date = lines[0].Substring(0, lines[0].IndexOf(":::"));
			Assert.True(Math.Abs((DateTime.Now - DateTime.Parse(date)).TotalMinutes) < 1);
			// The third line is compared only from ":::" onward because its timestamp may differ
			// from the first.
			Assert.Equal(new string[] {date + ":::bad:7", "1,200,", ":::10", "3,", ""}, new string[] {lines[0], lines[1], lines[2].Substring(lines[2].IndexOf(":::")), lines[3], lines[4]});
			Assert.Equal(5, lines.Length);
			Assert.EndsWith(":::12" + nl + nl, Peer.Tail(files[1], lengths[1]));
			Assert.EndsWith(":::345" + nl + nl, Peer.Tail(files[2], lengths[2]));
		}
	}
}
