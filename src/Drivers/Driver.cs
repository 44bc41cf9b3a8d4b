/*
 * Moves MessageWrapper objects over TCP or UDP, either as a listening server or as a connecting
 * client, with the mode read from the ConnectionInfo. Send serializes the message, splits it into
 * pieces if it is large, compresses it and, for TCP, puts a 4-byte length in front. It then writes
 * at once or queues the frame for the Pump thread. A Read thread for each connection, or for the
 * UDP socket, reverses these steps and raises onReceive, either directly or through the queue that
 * Deliver drains. Connections live in m_conns, keyed by socket hash code, which is also the
 * routing key in MessageWrapper.hashCode; Stop clears m_running so the worker loops end.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using RENBEMEX.Components.Common;
using RENBEMEX.Components.Defines;
using RENBEMEX.Components.Interfaces;

namespace RENBEMEX.Components.Drivers
{
	/// <summary>
	/// TCP/UDP driver, server or client, set up by a ConnectionInfo.
	/// </summary>
	public class Driver : IDriver
	{
		/// <summary>
		/// Largest serialized message sent in one piece when fragmentation is on.
		/// </summary>
		public const int FRAGMENT_SIZE = 8192;
		/// <summary>
		/// Seconds after which a TCP server closes a client that sent nothing.
		/// </summary>
		public static int IDLE_TIME = 300;

		public event Disconnect onDisconnect;
		public event Connect onConnect;
		public event Receive onReceive;
		public event Error onError;

		private ConnectionInfo m_info;
		private ErrorObject m_lastError = null;
		/// <summary>
		/// Volatile because the Pump, Deliver and Accept threads poll it in their loops.
		/// </summary>
		private volatile bool m_running = false;
		/// <summary>
		/// TCP listener, or the UDP socket.
		/// </summary>
		private Socket m_sock = null;
		private IPEndPoint m_endPoint = null;
		/// <summary>
		/// TCP connections by hash code.
		/// </summary>
		private Hashtable m_conns = new Hashtable();
		/// <summary>
		/// Each entry is an object[] {socket, frame}; the queue is also the lock that keeps the
		/// frames of concurrent Sends from interleaving.
		/// </summary>
		private Queue m_sendQ = new Queue();
		private Queue m_receiveQ = new Queue();
		private object m_throttleLock = new object();
		/// <summary>
		/// m_msgs, m_bytes and m_periodEnd are guarded by m_throttleLock; m_periodEnd is set only
		/// when the first message of a period is counted.
		/// </summary>
		private int m_msgs = 0;
		private long m_bytes = 0;
		private DateTime m_periodEnd;

		public Driver(ConnectionInfo connectionInfo)
		{
			m_info = connectionInfo;
		}

		private bool Udp
		{
			get{return m_info.ProtocolType == Constants.CONST_PROTOCOLTYPE_UDP;}
		}

		private bool Server
		{
			get{return m_info.DriverType == Constants.CONST_DRIVERTYPE_SERVER;}
		}

		/// <summary>
		/// Listens, connects or opens the UDP socket; false on failure.
		/// </summary>
		public bool Start()
		{
			try
			{
				m_endPoint = new IPEndPoint(IPAddress.Parse(m_info.IPAddress), m_info.Port);
				// Set before any worker thread starts, so their while loops do not exit at once.
				m_running = true;
				if (Udp)
				{
					m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					// A UDP server only sends: no Read thread is started, so its onReceive never
					// fires.
					if (Server)
						m_sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, m_info.MulticastTimeToLive);
					else
					{
						// ReuseAddress lets several clients on one host bind the same port, as two
						// multicast listeners on one machine need.
						m_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
						m_sock.Bind(new IPEndPoint(IPAddress.Any, m_info.Port));
						if ((m_endPoint.Address.GetAddressBytes()[0] & 0xF0) == 224)
							m_sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(m_endPoint.Address));
						Begin(Read, m_sock);
					}
				}
				else if (Server)
				{
					m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					m_sock.Bind(m_endPoint);
					// TCP accepts run on their own thread, so Start returns without waiting for
					// any client.
					m_sock.Listen(100);
					Begin(Accept, null);
				}
				else
				{
					Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					s.Connect(m_endPoint);
					Open(s);
				}
				// Both threads run even in SYNC modes; with nothing queued they just wake every
				// 100 ms.
				Begin(Pump, null);
				Begin(Deliver, null);
				return true;
			}
			catch (Exception e)
			{
				// Closes whatever part was opened before the failure; the error then reaches
				// onError and GetLastError.
				Stop();
				Fail(e);
				return false;
			}
		}

		/// <summary>
		/// Closes the listener or UDP socket and every connection.
		/// </summary>
		public bool Stop()
		{
			m_running = false;
			if (m_sock != null)
				m_sock.Close();
			ArrayList all;
			// The values are copied under the lock because Drop removes entries from m_conns while
			// the loop runs.
			lock (m_conns)
				all = new ArrayList(m_conns.Values);
			foreach (Socket s in all)
				Drop(s);
			return true;
		}

		/// <summary>
		/// Stops the driver.
		/// </summary>
		public void Dispose()
		{
			Stop();
		}

		/// <summary>
		/// Last error raised through onError.
		/// </summary>
		public ErrorObject GetLastError()
		{
			return m_lastError;
		}

		/// <summary>
		/// Sends a string, a MessageWrapper or a serializable object, as IDriver describes.
		/// </summary>
		public void Send(object message)
		{
			// Normalizes the input: a string becomes UTF-8 bytes in message, a MessageWrapper is
			// sent as is, and any other object goes into object1.
			MessageWrapper w = message as MessageWrapper;
			if (message is string)
			{
				w = new MessageWrapper();
				w.message = Encoding.UTF8.GetBytes((string)message);
			}
			else if (w == null)
			{
				w = new MessageWrapper();
				w.object1 = message;
			}
			try
			{
				byte[] b = Serialize(w);
				ArrayList bodies = new ArrayList();
				// Only TCP fragments. For example, 20000 serialized bytes give pieces at offsets
				// 0, 8192 and 16384, of 8192, 8192 and 3616 bytes, typed START, DOWNLOADING and
				// END. Each piece is wrapped, serialized and compressed on its own.
				if (!Udp && m_info.EnableFragmentation && b.Length > FRAGMENT_SIZE)
					for (int i = 0; i < b.Length; i += FRAGMENT_SIZE)
					{
						MessageWrapper piece = new MessageWrapper();
						piece.packetType = i == 0 ? Constants.CONST_DOWNLOADSTART_CODE : i + FRAGMENT_SIZE < b.Length ? Constants.CONST_DOWNLOADING_CODE : Constants.CONST_DOWNLOADEND_CODE;
						piece.message = new byte[Math.Min(FRAGMENT_SIZE, b.Length - i)];
						Array.Copy(b, i, piece.message, 0, piece.message.Length);
						bodies.Add(Compress(Serialize(piece)));
					}
				else
					bodies.Add(Compress(b));
				ArrayList to = new ArrayList();
				lock (m_conns)
				{
					// A client sends to all its connections; a server broadcasts only when both
					// the hash code and EnableBroadcasting allow it. Otherwise an unknown or
					// disallowed target throws DriverException code 2 or 1, before any throttling
					// counts it.
					if (Udp)
						to.Add(m_sock);
					else if (!Server || w.hashCode == Constants.CONST_BROADCASTING_HASHCODE && m_info.EnableBroadcasting)
						to.AddRange(m_conns.Values);
					else if (w.hashCode == Constants.CONST_BROADCASTING_HASHCODE)
						throw new DriverException(b, "Driver.Send", 2);
					else if (m_conns.Contains(w.hashCode))
						to.Add(m_conns[w.hashCode]);
					else
					{
						DriverException unknown = new DriverException(b, "Driver.Send", 1);
						unknown.HashCode = w.hashCode;
						throw unknown;
					}
				}
				// Counts the uncompressed serialized size once, however many connections or
				// fragments it goes to.
				Throttle(b.Length);
				lock (m_sendQ)
				{
					foreach (Socket s in to)
						foreach (byte[] body in bodies)
						{
							Log(body, s);
							byte[] frame = body;
							if (!Udp)
							{
								// The length prefix is in BitConverter byte order, followed by the
								// body; a 37-byte body gives a 41-byte frame that Next splits
								// again.
								frame = new byte[body.Length + 4];
								BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
								body.CopyTo(frame, 4);
							}
							if (m_info.SendMethod == Constants.CONST_METHOD_SYNC)
								Write(s, frame);
							else
								m_sendQ.Enqueue(new object[] {s, frame});
						}
					// Wakes Pump at once instead of after its 100 ms wait.
					Monitor.Pulse(m_sendQ);
				}
			}
			catch (Exception e)
			{
				Fail(e);
			}
		}

		/// <summary>
		/// Waits while the period's message or byte allowance is spent, then counts this message.
		/// </summary>
		private void Throttle(int bytes)
		{
			// A ThrottlingType of -1 turns throttling off; any other value turns it on.
			if (m_info.ThrottlingType == -1)
				return;
			lock (m_throttleLock)
			{
				// Each pass first lets EndPeriod close an expired period, then waits in 10 ms
				// steps while either limit would be passed. Because of m_msgs > 0, the first
				// message of a period always goes through, even past the byte limit. With a limit
				// of 3 messages, the 4th Send waits until the period ends and then starts the next
				// period.
				for (EndPeriod(); m_msgs > 0 && (m_msgs >= m_info.MaxNoOfMsgsAllowed || m_bytes + bytes > m_info.MaxNoOfBytesAllowed); EndPeriod())
					Monitor.Wait(m_throttleLock, 10);
				if (m_msgs == 0)
					m_periodEnd = DateTime.Now.AddSeconds(m_info.TimeDuration);
				m_msgs++;
				m_bytes += bytes;
			}
		}

		/// <summary>
		/// Once the period is over, logs its counts if asked and starts counting anew.
		/// </summary>
		private void EndPeriod()
		{
			// Callers hold m_throttleLock; Pump calls this each loop, so a period's count is
			// logged even when no later Send arrives.
			if (m_msgs == 0 || DateTime.Now < m_periodEnd)
				return;
			if (m_info.Throttlinglog)
				lock (typeof(DriverMethods))
				{
					DriverMethods.WriteNoMessagesFile("" + m_msgs);
					DriverMethods.WriteByteMessagesFile("" + m_bytes);
				}
			m_msgs = 0;
			m_bytes = 0;
		}

		/// <summary>
		/// The driver's thread for ASYNC sending: writes queued frames, a connection's in one write with multipacking.
		/// </summary>
		private void Pump(object unused)
		{
			while (m_running)
			{
				object[] items;
				lock (m_sendQ)
				{
					// Waits at most 100 ms, then takes the whole queue at once so Sends are not
					// blocked while frames are written.
					if (m_sendQ.Count == 0)
						Monitor.Wait(m_sendQ, 100);
					items = m_sendQ.ToArray();
					m_sendQ.Clear();
				}
				Hashtable packs = new Hashtable();
				foreach (object[] item in items)
				{
					// With multipacking, the frames for one socket are joined in queue order into
					// one write. The receiver still splits them by their length prefixes, so
					// message boundaries and order within a connection stay the same.
					if (Udp || !m_info.EnableMultiPack)
					{
						Write((Socket)item[0], (byte[])item[1]);
						continue;
					}
					if (packs[item[0]] == null)
						packs[item[0]] = new MemoryStream();
					((MemoryStream)packs[item[0]]).Write((byte[])item[1], 0, ((byte[])item[1]).Length);
				}
				foreach (DictionaryEntry pack in packs)
					Write((Socket)pack.Key, ((MemoryStream)pack.Value).ToArray());
				lock (m_throttleLock)
					EndPeriod();
			}
		}

		/// <summary>
		/// The driver's thread for ASYNC receiving: raises onReceive in arrival order.
		/// </summary>
		private void Deliver(object unused)
		{
			while (m_running)
			{
				object w = null;
				lock (m_receiveQ)
				{
					// The timed wait lets the loop see m_running turn false even when nothing
					// arrives.
					if (m_receiveQ.Count == 0)
						Monitor.Wait(m_receiveQ, 100);
					if (m_receiveQ.Count > 0)
						w = m_receiveQ.Dequeue();
				}
				// This single thread raises onReceive, so handlers run one at a time in the order
				// messages were queued.
				if (w != null && onReceive != null)
					onReceive(w);
			}
		}

		private void Write(Socket s, byte[] bytes)
		{
			try
			{
				if (Udp)
					s.SendTo(bytes, m_endPoint);
				else
					s.Send(bytes);
			}
			catch (Exception e)
			{
				// A failed write drops the connection; for UDP, the socket is not in m_conns, so
				// Drop does nothing.
				Fail(e);
				Drop(s);
			}
		}

		private void Accept(object unused)
		{
			try
			{
				// Runs until Accept throws, which Stop causes by closing m_sock; m_running is then
				// false, so that exception is not reported.
				while (true)
					Open(m_sock.Accept());
			}
			catch (Exception e)
			{
				if (m_running)
					Fail(e);
			}
		}

		private void Open(Socket s)
		{
			if (Server && m_info.DisconnectIdleClients)
				s.ReceiveTimeout = IDLE_TIME * 1000;
			lock (m_conns)
				m_conns[s.GetHashCode()] = s;
			if (onConnect != null)
				onConnect(s);
			Begin(Read, s);
		}

		/// <summary>
		/// Closes a connection still open, with onDisconnect.
		/// </summary>
		private void Drop(Socket s)
		{
			lock (m_conns)
			{
				// The check and the removal happen under one lock, so onDisconnect fires once even
				// when Read, Write and Stop race.
				if (!m_conns.Contains(s.GetHashCode()))
					return;
				m_conns.Remove(s.GetHashCode());
			}
			try
			{
				// Shutdown may throw on a socket already disconnected; that is ignored so Close
				// and onDisconnect still run.
				s.Shutdown(SocketShutdown.Both);
			}
			catch (SocketException)
			{
			}
			s.Close();
			if (onDisconnect != null)
				onDisconnect(s);
		}

		/// <summary>
		/// Reads a connection's frames, or the UDP socket's datagrams, until it ends.
		/// </summary>
		private void Read(object o)
		{
			Socket s = (Socket)o;
			MemoryStream pieces = null;
			try
			{
				byte[] body;
				while ((body = Next(s)) != null)
				{
					Log(body, s);
					MessageWrapper w = (MessageWrapper)Deserialize(Decompress(body));
					// Fragments are joined per connection: START opens a new stream, each piece's
					// decompressed bytes are appended, and on END the joined bytes are
					// deserialized as the original wrapper.
					if (w.packetType >= Constants.CONST_DOWNLOADSTART_CODE && w.packetType <= Constants.CONST_DOWNLOADEND_CODE)
					{
						if (w.packetType == Constants.CONST_DOWNLOADSTART_CODE)
							pieces = new MemoryStream();
						pieces.Write(w.message, 0, w.message.Length);
						if (w.packetType != Constants.CONST_DOWNLOADEND_CODE)
							continue;
						w = (MessageWrapper)Deserialize(pieces.ToArray());
					}
					// The server stamps the connection's key on each message so a reply can be
					// routed back to it with Send.
					if (Server)
						w.hashCode = s.GetHashCode();
					if (m_info.ReceiveMethod == Constants.CONST_METHOD_SYNC)
					{
						if (onReceive != null)
							onReceive(w);
					}
					else
						lock (m_receiveQ)
						{
							m_receiveQ.Enqueue(w);
							Monitor.Pulse(m_receiveQ);
						}
				}
			}
			catch (Exception e)
			{
				SocketException se = e as SocketException;
				// Errors are reported only while the connection is still registered, or while a
				// UDP driver runs. This keeps closes caused by Stop or Drop silent, and idle
				// timeouts are never reported.
				if ((Udp ? m_running : m_conns.Contains(s.GetHashCode())) && (se == null || se.SocketErrorCode != SocketError.TimedOut))
					Fail(e);
			}
			Drop(s);
		}

		/// <summary>
		/// Next datagram, or next length-framed body of a connection; null once the peer closed.
		/// </summary>
		private byte[] Next(Socket s)
		{
			if (Udp)
			{
				// 65536 bytes holds any UDP datagram; Resize trims the buffer to the number of
				// bytes received.
				byte[] datagram = new byte[65536];
				Array.Resize(ref datagram, s.Receive(datagram));
				return datagram;
			}
			byte[] length = Take(s, 4);
			// Take returns null when Receive gives 0 bytes before count bytes are gathered, which
			// means the peer closed.
			return length == null ? null : Take(s, BitConverter.ToInt32(length, 0));
		}

		private byte[] Take(Socket s, int count)
		{
			byte[] b = new byte[count];
			for (int n, i = 0; i < count; i += n)
				if ((n = s.Receive(b, i, count - i, SocketFlags.None)) == 0)
					return null;
			return b;
		}

		private void Log(byte[] bytes, Socket s)
		{
			if (m_info.ToLogBytes)
				lock (typeof(DriverMethods))
					DriverMethods.WriteBytes(bytes, s.GetHashCode());
		}

		private void Fail(Exception e)
		{
			m_lastError = new ErrorObject(e);
			if (onError != null)
				onError(m_lastError);
		}

		private static void Begin(ParameterizedThreadStart work, object o)
		{
			Thread t = new Thread(work);
			// Background threads do not keep the process alive after Main returns.
			t.IsBackground = true;
			t.Start(o);
		}

		private static byte[] Serialize(object o)
		{
			MemoryStream ms = new MemoryStream();
			new BinaryFormatter().Serialize(ms, o);
			return ms.ToArray();
		}

		private static object Deserialize(byte[] b)
		{
			return new BinaryFormatter().Deserialize(new MemoryStream(b));
		}

		/// <summary>
		/// Deflate stands in for both compressors: Xceed at Optimal, LZO at Fastest.
		/// </summary>
		private byte[] Compress(byte[] b)
		{
			MemoryStream ms = new MemoryStream();
			DeflateStream z = new DeflateStream(ms, m_info.CompressionType == Constants.COMPRESSOR_LZO ? CompressionLevel.Fastest : CompressionLevel.Optimal);
			z.Write(b, 0, b.Length);
			// Closing writes the final deflate block; MemoryStream.ToArray still works after the
			// stream is closed.
			z.Close();
			return ms.ToArray();
		}

		private static byte[] Decompress(byte[] b)
		{
			MemoryStream ms = new MemoryStream();
			new DeflateStream(new MemoryStream(b), CompressionMode.Decompress).CopyTo(ms);
			return ms.ToArray();
		}
	}
}
