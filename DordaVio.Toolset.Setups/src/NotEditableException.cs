using System;
using System.Runtime.Serialization;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Thrown when a setup element, or a collection of it, is changed while it is locked or read-only.
	/// </summary>
	[Serializable]
	public class NotEditableException : InvalidOperationException
	{
		public NotEditableException()
			: base("The setup element cannot be edited.")
		{
		}

		public NotEditableException(string message)
			: base(message)
		{
		}

		protected NotEditableException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
