using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Static class containing extension methods for writing <see cref="Color"/>
    /// values to <see cref="BinaryWriter"/> instances.
    /// </summary>
    public static class ColorExtensions
    {
        /// <summary>
        /// Identifies each of the added standard colors in the <see cref="ColorExtensions"/> class.
        /// </summary>
        private static readonly List<Color> s_standardColors =
            new List<Color>
            {
                Colors.SandyBrown,
                Colors.Olive,
                Colors.LightSeaGreen,
                Colors.Peru,
                Colors.YellowGreen,
                Colors.DarkSeaGreen,
                Colors.MediumAquamarine,
                Colors.RoyalBlue,
                Colors.Fuchsia,
                Colors.Gold,
                Colors.Lime,
                Colors.Aqua,
                Colors.Aquamarine,
                Colors.PaleVioletRed,
                Colors.Pink,
                Colors.Moccasin,
                Colors.LightSkyBlue,
                Colors.Plum,
                Colors.Sienna
            };

        /// <summary>
        /// Converts the <see cref="Color"/> to a binary presentation by using
        /// the specified binary writer.
        /// </summary>
        /// <param name="value">The color to be converted to binary representation.</param>
        /// <param name="writer">The writer used for writing binary values.</param>
        public static void Write(
                        this BinaryWriter writer, Color value)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException(nameof(writer));
            }

            // Order is alpha, red, green, blue, one byte each, four bytes per colour; ReadColor
            // must read in the same order.
            writer.Write(value.A);
            writer.Write(value.R);
            writer.Write(value.G);
            writer.Write(value.B);
        }

        /// <summary>
        /// Reads <see cref="Color"/> from a binary presentation using the specified
        /// binary reader.
        /// </summary>
        /// <param name="reader">The reader used for reading binary values.</param>
        public static Color ReadColor(this BinaryReader reader)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException(nameof(reader));
            }

            // Throws EndOfStreamException if fewer than four bytes remain, so a truncated stream
            // fails rather than returning a partial colour.
            byte alpha = reader.ReadByte();
            byte red = reader.ReadByte();
            byte green = reader.ReadByte();
            byte blue = reader.ReadByte();

            // FromArgb keeps the alpha read from the stream, so a colour written with partial
            // transparency reads back unchanged.
            return Color.FromArgb(alpha, red, green, blue);
        }

        /// <summary>
        /// Converts the numeric value of the current Color object to its equivalent
        /// string representation.
        /// </summary>
        public static string ToHexString(this Color color)
        {
            // Invariant culture and fixed two-digit hex give eight digits in ARGB order, e.g.
            // opaque red becomes "0xFFFF0000".
            return string.Format(
                CultureInfo.InvariantCulture,
                "0x{0:X2}{1:X2}{2:X2}{3:X2}",
                color.A,
                color.R,
                color.G,
                color.B);
        }

        /// <summary>
        /// Gets the standard colors assigned to plots.
        /// </summary>
        public static System.Collections.Generic.IList<Color> StandardColors => s_standardColors.AsReadOnly();
    }
}
