using System;
using System.Collections;
using System.IO;
using System.Threading;
using RENBEMEX.Components.Common;
using RENBEMEX.Components.Drivers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENBEMEX.Components.Tests
{
	/// <summary>
	/// A test's own serializable object.
	/// </summary>
	[Serializable]
	public class Payload
	{
		public string text;

		public Payload(string text)
		{
			this.text = text;
		}
	}

	/// <summary>
	/// A driver whose events are recorded.
	/// </summary>
	public class Peer : IDisposable
	{
		public Driver driver;
		public ArrayList received = ArrayList.Synchronized(new ArrayList());
		public ArrayList connects = ArrayList.Synchronized(new ArrayList());
		public ArrayList disconnects = ArrayList.Synchronized(new ArrayList());
		public ArrayList errors = ArrayList.Synchronized(new ArrayList());

		public Peer(ConnectionInfo info)
		{
			driver = new Driver(info);
			driver.onReceive += delegate(object m) { received.Add(m); };
			driver.onConnect += delegate(object h) { connects.Add(h); };
			driver.onDisconnect += delegate(object h) { disconnects.Add(h); };
			driver.onError += delegate(ErrorObject e) { errors.Add(e.excp); };
		}

		public static ConnectionInfo Info(byte driverType, int port)
		{
			ConnectionInfo info = new ConnectionInfo();
			info.DriverType = driverType;
			info.Port = port;
			return info;
		}

		/// <summary>
		/// Waits up to ten seconds for the list to hold count items.
		/// </summary>
		public static void Wait(ArrayList list, int count)
		{
			for (int i = 0; i < 200 && list.Count < count; i++)
				Thread.Sleep(50);
			Assert.Equal(count, list.Count);
		}

		/// <summary>
		/// What a log file holds past the given length.
		/// </summary>
		public static string Tail(string file, long from)
		{
			FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			fs.Position = from;
			string text = new StreamReader(fs).ReadToEnd();
			fs.Close();
			return text;
		}

		public void Dispose()
		{
			driver.Dispose();
		}
	}
}
