/*
 * Parses the command line into a ConnectionInfo, starts a Driver whose handlers print connections,
 * messages and errors, then sends each console line as a UTF-8 MessageWrapper marked for broadcast
 * until input ends, and stops the driver. A trailing "udp" is removed first by shrinking n, so the
 * address and port positions are counted without it. The handlers may run on the driver's own
 * threads while the main thread waits on console input.
 */
using System;
using System.Text;
using RENBEMEX.Components.Common;
using RENBEMEX.Components.Defines;
using RENBEMEX.Components.Drivers;

namespace RENBEMEX.Components.Examples
{
	/// <summary>
	/// Console chat: server|client [address] [port] [udp]; each line typed goes to the other end.
	/// </summary>
	class Chat
	{
		static void Main(string[] args)
		{
			ConnectionInfo info = new ConnectionInfo();
			int n = args.Length;
			// The last argument is tested before anything else, so "udp" may follow the role, the
			// address or the port.
			if (args[n - 1] == "udp")
			{
				info.ProtocolType = Constants.CONST_PROTOCOLTYPE_UDP;
				n--;
			}
			// Any role other than "client" leaves DriverType at the ConnectionInfo default.
			if (args[0] == "client")
				info.DriverType = Constants.CONST_DRIVERTYPE_CLIENT;
			if (n > 1)
				info.IPAddress = args[1];
			if (n > 2)
				info.Port = int.Parse(args[2]);
			info.EnableBroadcasting = true;
			Driver driver = new Driver(info);
			driver.onConnect += new Connect(Connected);
			driver.onDisconnect += new Disconnect(Disconnected);
			driver.onReceive += new Receive(Received);
			driver.onError += new Error(Failed);
			if (!driver.Start())
				return;
			Console.WriteLine("started " + args[0]);
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				MessageWrapper w = new MessageWrapper();
				w.message = Encoding.UTF8.GetBytes(line);
				w.hashCode = Constants.CONST_BROADCASTING_HASHCODE;
				driver.Send(w);
			}
			driver.Stop();
		}

		static void Connected(object handle)
		{
			Console.WriteLine("connected " + handle.GetHashCode());
		}

		static void Disconnected(object handle)
		{
			Console.WriteLine("disconnected " + handle.GetHashCode());
		}

		static void Received(object message)
		{
			MessageWrapper w = (MessageWrapper)message;
			// On a server, hashCode is the sending connection's key; on a client it is whatever
			// the sender put there.
			Console.WriteLine(w.hashCode + ": " + Encoding.UTF8.GetString(w.message));
		}

		static void Failed(ErrorObject error)
		{
			Console.WriteLine("error " + error.excp.Message);
		}
	}
}
