using System;
using System.Runtime.Serialization;

namespace DordaVio
{
	/// <summary>
	/// Thrown where an operation needs a connection to a device and the connection could not be made or was lost.
	/// </summary>
	[Serializable]
	public class NotConnectedException : Exception
	{
		public NotConnectedException()
		{
		}

		public NotConnectedException(string message)
			: base(message)
		{
		}

		protected NotConnectedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
