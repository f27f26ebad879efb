namespace DordaVio.Toolset.Setups.SerialPorts
{
	using System;

	/// <summary>
	///		Contains extensions methods for <see cref="SerialPortParity"/>.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public static class SerialPortParityExtensions
	{
		/// <summary>
		///		Computes the number of bits represented by the specified instance of this enumeration.
		/// </summary>
		/// <param name="parity">The parity.</param>
		/// <returns>The number of bits represented by the specified instance of this enumeration.</returns>
		/// <exception cref="UnexpectedEnumValueException">
		///		<paramref name="parity"/> is not defined by <see cref="SerialPortParity"/>.
		/// </exception>
		public static int NumberOfBits(this SerialPortParity parity)
		{
			// Parity adds at most one bit per character. None adds zero, and Mark, Space, Even and
			// Odd each add one check bit. Undefined values throw.
			switch (parity)
			{
				case SerialPortParity.None:
					return 0;

				case SerialPortParity.Mark:
				case SerialPortParity.Space:
				case SerialPortParity.Even:
				case SerialPortParity.Odd:
					return 1;

				default:
					throw new UnexpectedEnumValueException("stopPeriodDuration", (int)parity, typeof(SerialPortStopPeriodDuration));
			}
		}
	}
}
