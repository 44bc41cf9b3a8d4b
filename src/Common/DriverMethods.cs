using System;
using System.IO;

namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// Summary description for DriverMethods.
	/// </summary>
	public class DriverMethods
	{
		/// <summary>
		/// The date is taken once, when the class is first used, so a process running past midnight
		/// keeps writing to the first day's file.
		/// </summary>
		public static string LOG_MSGNO_FILENAME = "MessageNo_" + DateTime.Now.ToString("ddMMyyyy") + ".txt";
		public static string LOG_MSGBYTE_FILENAME = "MessageBytes_" + DateTime.Now.ToString("ddMMyyyy") + ".txt";

		/// <summary>
		/// The writers open when the class is first touched and append to existing files; they are
		/// never closed here and are shared by every caller with no lock.
		/// </summary>
		private static TextWriter tw = new StreamWriter("BYTES.Log", true);

		private static TextWriter twMessageNo = new StreamWriter(LOG_MSGNO_FILENAME, true);
		private static TextWriter twMessageByte = new StreamWriter(LOG_MSGBYTE_FILENAME, true);

		/// <summary>
		/// Method to log a message bytes to file. This method is used only during debug time.
		/// Normally developer does not have to use this method.
		/// </summary>
		/// <param name="bytes">array of bytes</param>
		/// <param name="hashCode">HashCode related to bytes</param>
		public static void WriteBytes(byte[] bytes, int hashCode, string errorString)
		{
			// Null or empty input writes nothing, not even the hash code line.
			if (bytes == null || bytes.Length == 0)
				return;
			// Output looks like the hash code, a newline, then decimal bytes each followed by a
			// comma; for bytes 1,2 and hash 7 it is "7", newline, "1,2,".
			string str = "" + hashCode + System.Environment.NewLine;
			foreach(byte b in bytes)
			{
				str = str + b;
				str = str + ",";
			}
			// A non-empty error text gets a colon before the byte dump; a null errorString throws
			// here.
			if(errorString.Length > 0)
				errorString = errorString + ":";
			tw.WriteLine(DateTime.Now.ToString() + ":::" + errorString +  str);
			// Flushing after each line keeps the log current at the cost of a disk write per call.
			tw.Flush();
		}

		/// <summary>
		/// Method to log a message bytes to file. This method is used only during debug time.
		/// Normally developer does not have to use this method.
		/// </summary>
		/// <param name="bytes">array of bytes</param>
		/// <param name="hashCode">HashCode related to bytes</param>
		public static void WriteBytes(byte[] bytes, int hashCode)
		{
			WriteBytes(bytes, hashCode, "");
		}

		public static void WriteNoMessagesFile(string MessageString)
		{
			// Adds a newline, so non-empty entries are followed by a blank line; a null string
			// throws.
			if(MessageString.Length > 0)
				MessageString = MessageString + System.Environment.NewLine;
			twMessageNo.WriteLine(DateTime.Now.ToString() + ":::" +  MessageString);
			twMessageNo.Flush();
		}
		public static void WriteByteMessagesFile(string MessageString)
		{
			if(MessageString.Length > 0)
				MessageString = MessageString + System.Environment.NewLine;
			twMessageByte.WriteLine(DateTime.Now.ToString() + ":::" +  MessageString);
			twMessageByte.Flush();
		}
	}
}
