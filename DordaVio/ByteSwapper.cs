using System;

namespace DordaVio
{
	/// <summary>
	/// Reverses the byte order of values and buffers, for data whose byte order differs from the machine's.
	/// </summary>
	public static class ByteSwapper
	{
		public static void SwapEndian(ref ushort value)
		{
			value = (ushort)((value >> 8) | (value << 8));
		}

		public static void SwapEndian(ref short value)
		{
			ushort swapped = (ushort)value;
			SwapEndian(ref swapped);
			value = (short)swapped;
		}

		public static void SwapEndian(ref uint value)
		{
			value = (value >> 24) | ((value >> 8) & 0x0000FF00u) | ((value << 8) & 0x00FF0000u) | (value << 24);
		}

		public static void SwapEndian(ref int value)
		{
			uint swapped = (uint)value;
			SwapEndian(ref swapped);
			value = (int)swapped;
		}

		public static void SwapEndian(ref float value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes);
			value = BitConverter.ToSingle(bytes, 0);
		}

		/// <summary>
		/// Reverses the order of all the bytes of <paramref name="bytes"/> in place.
		/// </summary>
		public static void SwapBytes(byte[] bytes)
		{
			Array.Reverse(bytes);
		}
	}
}
