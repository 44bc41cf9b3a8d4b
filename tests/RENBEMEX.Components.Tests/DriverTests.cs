/*
 * Tests Driver end to end over loopback sockets through Peer, which records every event in
 * synchronized lists that Peer.Wait polls. Each test sets its port explicitly, and the assembly
 * runs tests one at a time. The groups cover TCP routing and lifecycle, UDP multicast, large
 * payloads with and without fragmentation, send and receive modes with compression, throttling,
 * byte logging and idle disconnects.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using RENBEMEX.Components.Common;
using RENBEMEX.Components.Defines;
using RENBEMEX.Components.Drivers;
using Xunit;

namespace RENBEMEX.Components.Tests
{
	public class TcpTests
	{
		const byte SERVER = Constants.CONST_DRIVERTYPE_SERVER;
		const byte CLIENT = Constants.CONST_DRIVERTYPE_CLIENT;

		[Fact]
		public void ServerAndClientExchangeBothWays()
		{
			using (Peer server = new Peer(Peer.Info(SERVER, 47101)))
			using (Peer client = new Peer(Peer.Info(CLIENT, 47101)))
			{
				Assert.True(server.driver.Start());
				Assert.True(client.driver.Start());
				Peer.Wait(server.connects, 1);
				Peer.Wait(client.connects, 1);
				// The server-side socket's hash code is the key the server stamps into every
				// message it receives from this client.
				int hash = server.connects[0].GetHashCode();
				MessageWrapper w = new MessageWrapper();
				w.message = new byte[] {1, 2};
				w.object1 = new Payload("inside");
				// These cover the three forms Send accepts: a string, a wrapper and any other
				// serializable object.
				client.driver.Send("hello");
				client.driver.Send(w);
				client.driver.Send(new Payload("object"));
				Peer.Wait(server.received, 3);
				foreach (MessageWrapper m in server.received)
					Assert.Equal(hash, m.hashCode);
				Assert.Equal("hello", Encoding.UTF8.GetString(((MessageWrapper)server.received[0]).message));
				MessageWrapper got = (MessageWrapper)server.received[1];
				Assert.Equal(new byte[] {1, 2}, got.message);
				Assert.Equal("inside", ((Payload)got.object1).text);
				Assert.Equal("object", ((Payload)((MessageWrapper)server.received[2]).object1).text);

				w.hashCode = hash;
				server.driver.Send(w);
				// The first Send already serialized the wrapper, so changing message now affects
				// only the second send.
				w.message = Encoding.UTF8.GetBytes("hi");
				server.driver.Send(w);
				Peer.Wait(client.received, 2);
				Assert.Equal("inside", ((Payload)((MessageWrapper)client.received[0]).object1).text);
				Assert.Equal("hi", Encoding.UTF8.GetString(((MessageWrapper)client.received[1]).message));

				// Stopping the client drops its socket locally; the server's Read then sees the
				// close and drops the same socket object it reported on connect.
				client.driver.Stop();
				Peer.Wait(client.disconnects, 1);
				Peer.Wait(server.disconnects, 1);
				Assert.Same(server.connects[0], server.disconnects[0]);
				Assert.Empty(server.errors);
				Assert.Empty(client.errors);
			}
		}

		[Fact]
		public void RoutingFollowsHashCodeAndBroadcasting()
		{
			ConnectionInfo info = Peer.Info(SERVER, 47102);
			info.EnableBroadcasting = true;
			using (Peer server = new Peer(info))
			using (Peer one = new Peer(Peer.Info(CLIENT, 47102)))
			using (Peer two = new Peer(Peer.Info(CLIENT, 47102)))
			{
				server.driver.Start();
				one.driver.Start();
				two.driver.Start();
				Peer.Wait(server.connects, 2);
				MessageWrapper w = new MessageWrapper();
				w.hashCode = Constants.CONST_BROADCASTING_HASHCODE;
				server.driver.Send(w);
				Peer.Wait(one.received, 1);
				Peer.Wait(two.received, 1);
				// The driver keeps this same ConnectionInfo object, so the change applies to later
				// Sends: the broadcast now throws code 2, and the unknown hash 12345 throws code
				// 1.
				info.EnableBroadcasting = false;
				server.driver.Send(w);
				w.hashCode = 12345;
				server.driver.Send(w);
				Peer.Wait(server.errors, 2);
				Assert.IsType<DriverException>(server.errors[0]);
				Assert.Equal(12345, ((DriverException)server.errors[1]).HashCode);
				Assert.Same(server.errors[1], server.driver.GetLastError().excp);
			}
		}

		[Fact]
		public void StartOnTakenPortFails()
		{
			using (Peer first = new Peer(Peer.Info(SERVER, 47104)))
			using (Peer second = new Peer(Peer.Info(SERVER, 47104)))
			{
				Assert.True(first.driver.Start());
				// The second bind on a taken port throws inside Start, which reports it once
				// through onError and returns false.
				Assert.False(second.driver.Start());
				Assert.Single(second.errors);
				Assert.NotNull(second.driver.GetLastError().excp);
			}
		}
	}

	public class UdpTests
	{
		[Fact]
		public void MulticastReachesTwoClients()
		{
			ConnectionInfo info = Peer.Info(Constants.CONST_DRIVERTYPE_SERVER, 47201);
			info.IPAddress = "239.255.47.201";
			info.ProtocolType = Constants.CONST_PROTOCOLTYPE_UDP;
			ConnectionInfo clientInfo = Peer.Info(Constants.CONST_DRIVERTYPE_CLIENT, 47201);
			clientInfo.IPAddress = info.IPAddress;
			clientInfo.ProtocolType = info.ProtocolType;
			using (Peer server = new Peer(info))
			using (Peer one = new Peer(clientInfo))
			using (Peer two = new Peer(clientInfo))
			{
				// The clients start first so they are bound and have joined the group before the
				// server sends any datagram.
				Assert.True(one.driver.Start());
				Assert.True(two.driver.Start());
				Assert.True(server.driver.Start());
				server.driver.Send("datagram");
				server.driver.Send(new Payload("object"));
				foreach (Peer client in new Peer[] {one, two})
				{
					Peer.Wait(client.received, 2);
					Assert.Equal("datagram", Encoding.UTF8.GetString(((MessageWrapper)client.received[0]).message));
					Assert.Equal("object", ((Payload)((MessageWrapper)client.received[1]).object1).text);
				}
				// UDP opens no connections, so no connect events are raised.
				Assert.Empty(server.connects);
			}
		}
	}

	public class TravelTests
	{
		/// <summary>
		/// Starts a server and a client on one port with the same settings and waits for the connection.
		/// </summary>
		static Peer[] Pair(int port, ConnectionInfo info)
		{
			info.Port = port;
			Peer server = new Peer(info);
			server.driver.Start();
			info.DriverType = Constants.CONST_DRIVERTYPE_CLIENT;
			Peer client = new Peer(info);
			client.driver.Start();
			Peer.Wait(server.connects, 1);
			return new Peer[] {server, client};
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void LargeObjectArrivesWhole(bool fragmentation)
		{
			ConnectionInfo info = new ConnectionInfo();
			info.EnableFragmentation = fragmentation;
			Peer[] pair = Pair(fragmentation ? 47301 : 47302, info);
			// 5 × 8192 + 3 characters make the serialized object larger than 40960 bytes, so
			// fragmentation splits it into at least six pieces.
			string text = new string('x', 5 * Driver.FRAGMENT_SIZE) + "end";
			pair[1].driver.Send(new Payload(text));
			Peer.Wait(pair[0].received, 1);
			Assert.Equal(text, ((Payload)((MessageWrapper)pair[0].received[0]).object1).text);
			pair[0].Dispose();
			pair[1].Dispose();
		}

		[Theory]
		[InlineData(Constants.CONST_METHOD_SYNC, Constants.CONST_METHOD_SYNC, true, Constants.COMPRESSOR_LZO)]
		[InlineData(Constants.CONST_METHOD_ASYNC, Constants.CONST_METHOD_ASYNC, true, Constants.COMPRESSOR_XCEED)]
		[InlineData(Constants.CONST_METHOD_ASYNC, Constants.CONST_METHOD_SYNC, false, Constants.COMPRESSOR_LZO)]
		public void RunArrivesInOrder(byte sendMethod, byte receiveMethod, bool multiPack, short compression)
		{
			ConnectionInfo info = new ConnectionInfo();
			info.SendMethod = sendMethod;
			info.ReceiveMethod = receiveMethod;
			info.EnableMultiPack = multiPack;
			info.CompressionType = compression;
			// The port depends on both modes, so the three rows use different ports.
			Peer[] pair = Pair(47310 + sendMethod * 2 + receiveMethod, info);
			for (int i = 0; i < 100; i++)
				pair[1].driver.Send("" + i);
			// A hundred small Sends in ASYNC mode are likely to be joined by multipacking, yet the
			// length prefixes keep them separate and in order.
			Peer.Wait(pair[0].received, 100);
			for (int i = 0; i < 100; i++)
				Assert.Equal("" + i, Encoding.UTF8.GetString(((MessageWrapper)pair[0].received[i]).message));
			pair[0].Dispose();
			pair[1].Dispose();
		}
	}

	public class WatchTests
	{
		[Fact]
		public void ThrottlingSpillsIntoNextPeriodAndLogsCounts()
		{
			long msgs = new FileInfo(DriverMethods.LOG_MSGNO_FILENAME).Length;
			long bytes = new FileInfo(DriverMethods.LOG_MSGBYTE_FILENAME).Length;
			ConnectionInfo info = Peer.Info(Constants.CONST_DRIVERTYPE_CLIENT, 47401);
			// Any value but -1 enables throttling; with 3 messages per period, the 4th Send must
			// wait for the next period, hence the 900 ms check.
			info.ThrottlingType = 0;
			info.MaxNoOfMsgsAllowed = 3;
			info.Throttlinglog = true;
			using (Peer server = new Peer(Peer.Info(Constants.CONST_DRIVERTYPE_SERVER, 47401)))
			using (Peer client = new Peer(info))
			{
				server.driver.Start();
				client.driver.Start();
				DateTime start = DateTime.Now;
				for (int i = 0; i < 4; i++)
					client.driver.Send("abc" + i);
				Assert.True(DateTime.Now - start > TimeSpan.FromMilliseconds(900));
				Peer.Wait(server.received, 4);
				// Gives Pump time to call EndPeriod after the second period expires, so its count
				// of 1 is logged.
				Thread.Sleep(1500);
			}
			Assert.Equal(new string[] {"3", "1"}, Counts(Peer.Tail(DriverMethods.LOG_MSGNO_FILENAME, msgs)));
			string[] sizes = Counts(Peer.Tail(DriverMethods.LOG_MSGBYTE_FILENAME, bytes));
			Assert.Equal(2, sizes.Length);
			// The four strings have the same length, so the first period's bytes are exactly three
			// times the second's.
			Assert.Equal(3 * int.Parse(sizes[1]), int.Parse(sizes[0]));
		}

		/// <summary>
		/// Pulls out each number that follows ":::" in the appended log text.
		/// </summary>
		static string[] Counts(string log)
		{
			MatchCollection found = Regex.Matches(log, ":::(\\d+)");
			string[] counts = new string[found.Count];
			for (int i = 0; i < counts.Length; i++)
				counts[i] = found[i].Groups[1].Value;
			return counts;
		}

		[Fact]
		public void ToLogBytesLogsFrames()
		{
			long length = new FileInfo("BYTES.Log").Length;
			ConnectionInfo info = Peer.Info(Constants.CONST_DRIVERTYPE_CLIENT, 47402);
			info.ToLogBytes = true;
			using (Peer server = new Peer(Peer.Info(Constants.CONST_DRIVERTYPE_SERVER, 47402)))
			using (Peer client = new Peer(info))
			{
				server.driver.Start();
				client.driver.Start();
				client.driver.Send("logged");
				Peer.Wait(server.received, 1);
				// The client logs each body against its own socket hash, the one it reported
				// through onConnect.
				Assert.Matches(":::" + client.connects[0].GetHashCode() + "\\s+(\\d+,)+\\s*$", Peer.Tail("BYTES.Log", length));
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void IdleClientIsDisconnected(bool disconnectIdle)
		{
			ConnectionInfo info = Peer.Info(Constants.CONST_DRIVERTYPE_SERVER, disconnectIdle ? 47403 : 47404);
			info.DisconnectIdleClients = disconnectIdle;
			int idle = Driver.IDLE_TIME;
			// Must be set before Start, because Open reads it when the server accepts; it is
			// restored after the connection is made because the timeout is already applied.
			Driver.IDLE_TIME = 1;
			using (Peer server = new Peer(info))
			using (Peer client = new Peer(Peer.Info(Constants.CONST_DRIVERTYPE_CLIENT, info.Port)))
			{
				server.driver.Start();
				client.driver.Start();
				Peer.Wait(server.connects, 1);
				Driver.IDLE_TIME = idle;
				// With the option on, the server's Receive times out after about 1 second and
				// drops the connection, and the client sees the close; with it off, both stay
				// connected.
				Thread.Sleep(2000);
				Assert.Equal(disconnectIdle ? 1 : 0, server.disconnects.Count);
				Assert.Equal(disconnectIdle ? 1 : 0, client.disconnects.Count);
			}
		}
	}
}
