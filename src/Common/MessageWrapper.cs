/*
 * Serializable carrier for one message: a byte payload plus public type, hash code, user and
 * packet fields.
 */
namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// Summary description for MessageWrapper.
	/// </summary>
	[System.Serializable]
	public class MessageWrapper
	{
		public byte[] message=null;
		public short messageType=-1;
		public int hashCode = -1;
		public string userId  = "";
		public short notifierCode = 0;
		public short packetType = -1;
		public object object1=null;
				
		public MessageWrapper()
		{
			
		}
		/// <summary>
		/// Reads and writes the message field itself, so both names refer to the same array.
		/// </summary>
		public byte [] messageData
		{
			set
			{
				message = value;
			}
			get
			{
				return message; 
			}
		}
	}
}
