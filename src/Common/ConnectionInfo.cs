using RENBEMEX.Components.Defines;

namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// Summary description for ConnectionInfo.
	/// </summary>
	public class ConnectionInfo
	{
		/// <summary>
		/// Flag used to enable multipack support. If flag is true (which is default value) 
		/// the driver will combine more than one message and packs in a single stream to
		/// improve message excange performance.
		/// If flag is false, no message combining or packing is done by driver.
		/// For high speed communication, it is better to disable this flag.
		/// </summary>
		public bool EnableMultiPack 
		{
			set{m_multiPack = value;}
			get{return m_multiPack;}
		}
		public bool ToLogBytes 
		{
			set{m_logBytes = value;}
			get{return m_logBytes;}
		}
		public short CompressionType 
		{
			set{compressionType = value;}
			get{return compressionType;}
		}
		/// <summary>
		/// property to set protocol type. For more check RENBEMEX.Components.Defines.Constants class
		/// for constants.
		/// </summary>
		public byte ProtocolType 
		{
			set{protocolType = value;}
			get{return protocolType;}
		}		

		/// <summary>
		/// This field determines TTL (time to live) property of multicasting messages.
		/// Note: This field is applicable when driver is used for UDP broadcasting.
		/// TTL tells how many number of hop a message can do. Set this field to appropriate value
		/// based on your network. Default value for this property is zero (0).
		/// </summary>
		public int MulticastTimeToLive
		{
			set{this.m_multicastTimeToLive = value;}
			get{return this.m_multicastTimeToLive;}
		}
		/// <summary>
		/// This field is applicable when driver is server driver.
		/// Set this field to true, if you wants to have ability of Broadcasting messages to clients.
		/// Note: This control is for TCP based communication scenario. 
		///		  For UDP based communication, Broadcasting a message is automatic and this field is not going to have any affect on it.
		/// </summary>		
		public bool EnableBroadcasting
		{
			set{this.m_enableBroadcasting = value;}
			get{return this.m_enableBroadcasting;}
		}
		public string IPAddress 
		{
			set{ipAddress = value;}
			get{return ipAddress;}
		}
		public int Port 
		{
			set{port = value;}
			get{return port;}
		}
		public byte DriverType 
		{
			set{driverType = value;}
			get{return driverType;}
		}

		public short ThrottlingType 
		{
			set{throttlingType = value;}
			get{return throttlingType;}
		}
		public short MaxNoOfMsgsAllowed 
		{
			set{maxNoOfMsgsAllowed = value;}
			get{return maxNoOfMsgsAllowed;}
		}
		public long MaxNoOfBytesAllowed 
		{
			set{maxNoOfBytesAllowed = value;}
			get{return maxNoOfBytesAllowed;}
		}
		public short TimeDuration 
		{
			set{timeDuration = value;}
			get{return timeDuration;}
		}
		public bool Throttlinglog 
		{
			set{throttlinglog = value;}
			get{return throttlinglog;}
		}
		/// <summary>
		/// This property is applicable when driver is acting as server driver.
		/// </summary>
		public long TermId 
		{
			set{termId = value;}
			get{return termId;}
		}
		/// <summary>
		/// This property is applicable when driver is acting as server driver.
		/// This property gives the name of incoming message queue used by driver.
		/// </summary>
		public string InQ 
		{
			set{inQ = value;}
			get{return inQ;}
		}
		/// <summary>
		/// This property is applicable when driver is acting as server driver.
		/// This property gives the name of output message queue used by driver.
		/// All messages from clients can be accessed from this queue. 
		/// </summary>
		public string OutQ 
		{
			set{outQ = value;}
			get{return outQ;}
		}
		public byte SendMethod 
		{
			set{sendMethod = value;}
			get{return sendMethod;}
		}
		public byte ReceiveMethod 
		{
			set{receiveMethod = value;}
			get{return receiveMethod;}
		}
		/// <summary>
		/// Flag used to enable fragmentation support. default value is true and by default
		/// the driver will make fragments from large messages during message exchange
		/// and back. Disable this flag if you wish to disable this default behaviour of driver.
		/// Note: This flag has significance only in case of non realtime message exchange.
		/// </summary>
		public bool EnableFragmentation
		{
			set{m_enableFragmentation = value;}
			get{return m_enableFragmentation;}
		}
		/// <summary>
		/// Flag used to enable or disable idle client disconnection.
		/// Default value is true. By setting this field to false, you disable the feature of
		/// automatic idle client disconnection.
		/// Note: This flag has significance only in case of non realtime message exchange.
		/// </summary>
		public bool DisconnectIdleClients
		{
			set{m_disconnectIdleClients = value;}
			get{return m_disconnectIdleClients;}
		}

		private int m_multicastTimeToLive = 0;
		private bool m_enableFragmentation = true;
		private bool m_disconnectIdleClients = true;
		private bool m_logBytes = false;
		private bool m_enableBroadcasting = false;
		private byte protocolType = Constants.CONST_PROTOCOLTYPE_TCP;
		private byte driverType = Constants.CONST_DRIVERTYPE_SERVER;
		private byte sendMethod = Constants.CONST_METHOD_ASYNC;
		private byte receiveMethod = Constants.CONST_METHOD_ASYNC;

		/// <summary>
		/// Minus one is the default throttling type; no constant for it is defined in Constants.
		/// </summary>
		private short throttlingType = -1;
		/// <summary>
		/// With TimeDuration at 1, the defaults allow 25 messages or 20,000 bytes per duration
		/// unit.
		/// </summary>
		private short maxNoOfMsgsAllowed = 25;
		/// <summary>
		/// Computed as 20 * 1000, giving 20,000 bytes; the field is long though MaxNoOfMsgsAllowed
		/// is short.
		/// </summary>
		private long maxNoOfBytesAllowed = 20 * 1000; 

		private short timeDuration = 1;
		private bool throttlinglog=false;
		/// <summary>
		/// Minus one is the default for the server terminal id.
		/// </summary>
		private long termId=-1;
		private int port = 8765;
		/// <summary>
		/// Must hold one of the COMPRESSOR constants; the default is COMPRESSOR_XCEED, value 2.
		/// </summary>
		private short compressionType = Constants.COMPRESSOR_XCEED;
		private string ipAddress = "127.0.0.1";
		/// <summary>
		/// Default queue names for a server driver; InQ and OutQ replace them.
		/// </summary>
		private string inQ = "serverInQ";
		private string outQ = "serverOutQ";
		/// <summary>
		/// Multipacking is on by default, matching the EnableMultiPack summary.
		/// </summary>
		private bool m_multiPack = true;
		
	
		public ConnectionInfo()
		{
		}
	}
}
