// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

using System.ComponentModel;
using System.Globalization;

namespace System.Windows.Media
{
	public sealed class ColorConverter : TypeConverter
	{
		/// <summary>
		/// Reads the "#AARRGGBB" (or "#RRGGBB") form that Color.ToString writes.
		/// </summary>
		public static object ConvertFromString(string value)
		{
			string digits = value.Trim().TrimStart('#');
			uint argb = uint.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			if (digits.Length == 6)
			{
				argb |= 0xff000000;
			}
			else if (digits.Length != 8)
			{
				throw new FormatException("'" + value + "' is not a colour.");
			}
			return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		}
	}
}
