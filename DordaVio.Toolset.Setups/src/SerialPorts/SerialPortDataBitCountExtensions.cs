namespace DordaVio.Toolset.Setups.SerialPorts
{
	using System;

	/// <summary>
	///		Contains extensions methods for <see cref="SerialPortDataBitCount"/>.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public static class SerialPortDataBitCountExtensions
	{
		/// <summary>
		///		Computes the number of bits represented by the specified instance of this enumeration.
		/// </summary>
		/// <param name="dataBitCount">The data bit count.</param>
		/// <returns>The number of bits represented by the specified instance of this enumeration.</returns>
		/// <exception cref="UnexpectedEnumValueException">
		///		<paramref name="dataBitCount"/> is not defined by <see cref="SerialPortDataBitCount"/>.
		/// </exception>
		public static int NumberOfBits(this SerialPortDataBitCount dataBitCount)
		{
			// Returns data bits per character: 6, 7 or 8. Any undefined value throws rather than
			// falling back to a default.
			switch (dataBitCount)
			{
				case SerialPortDataBitCount.SixDataBits:
					return 6;

				case SerialPortDataBitCount.SevenDataBits:
					return 7;

				case SerialPortDataBitCount.EightDataBits:
					return 8;

				default:
					throw new UnexpectedEnumValueException("dataBitCount", (int)dataBitCount, typeof(SerialPortDataBitCount));
			}
		}
	}
}
