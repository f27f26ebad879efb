using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace DordaVio
{
	/// <summary>
	/// Thrown where a switch meets a value that its enum type does not name, or that the code does not handle.
	/// </summary>
	[Serializable]
	public class UnexpectedEnumValueException : Exception
	{
		public UnexpectedEnumValueException()
		{
		}

		public UnexpectedEnumValueException(string parameterName, int value, Type enumType)
			: base(string.Format(CultureInfo.InvariantCulture, "Unexpected value {0} of {1} for {2}.", value, enumType == null ? "?" : enumType.Name, parameterName))
		{
		}

		protected UnexpectedEnumValueException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
