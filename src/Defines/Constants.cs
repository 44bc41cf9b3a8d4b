namespace RENBEMEX.Components.Defines
{
	/// <summary>
	/// Summary description for Constants.
	/// </summary>
	public class Constants
	{
		/// <summary>
		/// Different driver constant values used inside driver process.
		/// Define various constants here 
		/// </summary>
		public const byte CONST_DRIVERTYPE_SERVER	=	1;
		public const byte CONST_DRIVERTYPE_CLIENT	=	2;
		public const byte CONST_PROTOCOLTYPE_TCP	=	1;
		public const byte CONST_PROTOCOLTYPE_UDP	=	2;
		/// <summary>
		/// SYNC and ASYNC are the values for SendMethod and ReceiveMethod.
		/// </summary>
		public const byte CONST_METHOD_SYNC				=	1;
		public const byte CONST_METHOD_ASYNC			=	2;
		public const short CONST_STOPDRIVER_CODE		=	1;
		/// <summary>
		/// Notifier codes are for MessageWrapper.notifierCode.
		/// </summary>
		public const short CONST_LOGGEDIN_NOTIFIERCODE	=   100;
		public const short CONST_CLOSE_NOTIFIERCODE  	=   101;
		public const short COMPRESSOR_LZO				=	1;
		public const short COMPRESSOR_XCEED				=	2;
		/// <summary>
		/// The download codes 1001 to 1003 mark the start, middle and end of a transfer.
		/// </summary>
		public const short CONST_DOWNLOADSTART_CODE		=   1001;
		public const short CONST_DOWNLOADING_CODE		=   1002;
		public const short CONST_DOWNLOADEND_CODE		=   1003;

		/// <summary>
		/// Negative, so it cannot be confused with the default hash code of minus one.
		/// </summary>
		public const short CONST_BROADCASTING_HASHCODE	= -100;

		public Constants()
		{
		}
		
	}
}
