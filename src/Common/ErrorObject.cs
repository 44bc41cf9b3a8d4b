using System;

namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// Summary description for Error.
	/// </summary>
	public class ErrorObject
	{
		/// <summary>
		/// Null when the object is built with the default constructor; the exception is kept as
		/// given, not copied.
		/// </summary>
		public System.Exception excp=null;

		public ErrorObject()
		{
		}
		public ErrorObject(Exception excp)
		{
			this.excp = excp;
		}
	}
}
