using System;
using System.Globalization;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// Represents the outing number.
	/// </summary>
	internal class OutingNumber : IEquatable<OutingNumber>
	{
		private int? m_number;

		/// <summary>
		/// Constructor.
		/// </summary>
		///
		/// <param name="data">Raw data must be 2 bytes.</param>
		public OutingNumber(byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			// The number is always formed from exactly two bytes; any other length is rejected.
			if (data.Length != 2)
			{
				throw new ArgumentOutOfRangeException(
					"data", "Outing number data should be 2 bytes long");
			}

			Data = data;
		}

		/// <summary>
		/// Gets raw outing number.
		/// </summary>
		public byte[] Data
		{
			get; private set;
		}

		/// <summary>
		/// Gets whether the value has been decoded.
		/// </summary>
		public bool HasBeenDecoded
		{
			get { return m_number.HasValue; }
		}

		/// <summary>
		/// Gets the decoded number.
		/// </summary>
		public int Number
		{
			get
			{
				// Returns -1 until Decode is called, so callers must check HasBeenDecoded rather
				// than rely on the value.
				if (!HasBeenDecoded)
				{
					return -1;
				}

				return m_number.GetValueOrDefault();
			}
		}

		/// <summary>
		/// Gets the raw outing number.
		/// </summary>
		public int RawNumber { get { return (Data[1] << 8) + Data[0]; } }
		/// <summary>
		/// Decodes the number according to the specified endianness.
		/// </summary>
		public void Decode(bool isLittleEndian)
		{
			// Decoding is allowed only once, so the chosen byte order cannot change later.
			if (HasBeenDecoded)
			{
				throw new NotSupportedException(
					"Outing number data should only be decoded once.");
			}

			if (isLittleEndian)
			{
				m_number = (Data[1] << 8) + Data[0];
			}
			else
			{
				// Big-endian order: bytes {0x01, 0x02} give 0x0102 = 258.
				m_number = (Data[0] << 8) + Data[1];
			}
		}

		/// <summary>
		/// Creates a decimal textual version of the number.
		/// </summary>
		///
		/// <returns>Decimal representation of number.</returns>
		public override string ToString()
		{
			// Formats RawNumber, not the decoded Number, so the text may differ from Number for
			// big-endian data.
			return RawNumber.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Determines whether the specified outing number is equal to the current
		/// one.
		/// </summary>
		///
		/// <param name="other">The outing number to compare with the current
		/// one.</param>
		///
		/// <returns>True if both hold the same raw data; otherwise, false.</returns>
		public bool Equals(OutingNumber other)
		{
			// Compares only the raw bytes, so two instances with equal data are equal whether or
			// not either has been decoded.
			return other != null && Data[0] == other.Data[0] && Data[1] == other.Data[1];
		}
	}
}
