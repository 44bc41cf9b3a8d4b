using System;
using RENBEMEX.Components.Common;

namespace RENBEMEX.Components.Interfaces
{
	/// <summary>
	/// Driver interface for TCP/UDP IP based message exchnage product.
	/// </summary>
	public interface IDriver
	{
		/// <summary>
		/// This method starts driver
		/// </summary>
		/// <returns>true or false</returns>
		bool Start();
		/// <summary>
		/// This method stops driver
		/// </summary>
		/// <returns></returns>
		bool Stop();
		/// <summary>
		/// This method sends message using connection established using this driver object.
		/// Driver checks the type of object passed as message. It can be
		/// 1) String Object: Driver creates MessageWrapper object with message form the string object.
		/// 2) MessageWrapper Object: This is also allowed object. 
		/// 3) Any serializable Object: Driver once again checks the size of object, if this is with in setting size then, it is sent to other end with header message.
		///		If it is more than setting size, the message is sent in fragments.
		/// 
		/// To send large message form any serializable object, developer has to set driver appropriatly using ConnectionInfo object,
		/// for example by setting ConnectionInfo.EnableFragmentation to true.
		/// </summary>
		/// <param name="message"></param>
		void Send(object message);		
		/// <summary>
		/// Here connection is lost with other end.
		/// </summary>
		event Disconnect onDisconnect;
		/// <summary>
		/// New connection is established with other end.
		/// </summary>
		event Connect onConnect;
		/// <summary>
		/// Event used to notify developer about new message received from other end.
		/// </summary>
		event Receive onReceive;
		/// <summary>
		/// Event used to notify erro occurred while processing.
		/// </summary>
		event Error onError;
		/// <summary>
		/// Releases resources held by the driver.
		/// </summary>
		void Dispose();
		/// <summary>
		/// Method to give last error occurred while driver processing.
		/// </summary>
		ErrorObject GetLastError();
	}
}
