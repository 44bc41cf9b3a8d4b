namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// Summary description for Receive.
	/// </summary>
	public delegate void Receive(object message);
	/// <summary>
	/// Summary description for Error.
	/// </summary>
	public delegate void Error(ErrorObject error);
	/// <summary>
	/// Summary description for Disconnect.
	/// </summary>
	public delegate void Disconnect(object handle);
	/// <summary>
	/// Summary description for Connect.
	/// </summary>
	public delegate void Connect(object handle);

}
