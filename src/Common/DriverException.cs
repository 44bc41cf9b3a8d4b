using System;

namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// Summary description for DriverException.
	/// This is base class for all driver specific exceptions
	/// </summary>
	public class DriverException : Exception
	{
		private string m_moduleName = "";
		private int m_errorCode = 0;
		/// <summary>
		/// Never set by the constructor, so it stays zero until a caller assigns HashCode.
		/// </summary>
		int m_hashCode = 0;
		private byte[] m_bytes  = null;

		public DriverException(byte[] bytes, string moduleName, int errorCode)
		{
			// The array is stored by reference; later changes by the caller show through
			// BytesMessage.
			m_bytes = bytes;
			m_moduleName = moduleName;
			m_errorCode = errorCode;
		}

		public string ModuleName
		{
			get{return m_moduleName;}
		}
		public int HashCode
		{
			get{return m_hashCode;}
			set{m_hashCode = value;}
		}		
		
		public int ErrorCode
		{
			get{return m_errorCode;}
		}

		public byte[] BytesMessage
		{
			get{return m_bytes;}
		}
	}
}
