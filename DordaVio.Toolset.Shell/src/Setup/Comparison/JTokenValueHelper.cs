/*
 * Turns Json.NET tokens from a comparison document into display values. Primitive JValues yield
 * their underlying value, arrays of primitives become newline-joined text, and objects either map
 * to a custom type or fall back to a name-to-text dictionary. ConvertToValue(JToken) dispatches on
 * the token type and hands objects to the private JObject overload. That overload recognises a
 * single-property object by its property name and passes the inner token to the matching public
 * TryConvertTo method. Each of those returns false for a non-string token; for a string that does
 * not fit, the colour parser returns false while the table parsers throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DordaVio.Toolset.Setups.Comparison;
using Orientation = System.Windows.Controls.Orientation;

namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    public static class JTokenValueHelper
    {
        #region Public Methods

        #region ConvertToValue Methods

        /// <summary>
        /// Primitive tokens are unwrapped to their CLR value, Null gives null, Comment and Raw are
        /// cast to string, and objects and arrays go to the private helpers. Any other token type,
        /// such as Property, Bytes or Undefined, reaches the default branch and throws.
        /// </summary>
        public static object ConvertToValue(JToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            object value = null;

            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                case JTokenType.String:
                case JTokenType.Boolean:
                case JTokenType.Date:
                case JTokenType.Guid:
                case JTokenType.Uri:
                case JTokenType.TimeSpan:
                    // A token that reports a primitive type without being a JValue throws
                    // NotSupportedException instead of producing null.
                    JValue jvalue = token as JValue;
                    if (jvalue != null)
                    {
                        value = jvalue.Value;
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                    break;
                case JTokenType.Null:
                    value = null;
                    break;
                case JTokenType.Comment:
                case JTokenType.Raw:
                    value = (string)token;
                    break;
                case JTokenType.Object:
                    JObject obj = token as JObject;
                    if (obj != null)
                    {
                        value = ConvertToValue(obj);
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                    break;
                case JTokenType.Array:
                    JArray array = token as JArray;
                    if (array != null)
                    {
                        // An array is flattened to text rather than kept as a collection, so
                        // callers get a single string to display.
                        value = ConvertToString(array);
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                    break;
                default:
                    // The exception carries the offending enum value as an int together with the
                    // enum type.
                    throw new UnexpectedEnumValueException(nameof(token.Type), (int)token.Type, typeof(JTokenType));
            }

            return value;
        }

        /// <summary>
        /// Joins the non-null primitive elements with Environment.NewLine and returns the text
        /// boxed as object.
        /// </summary>
        private static object ConvertToString(JArray array)
        {
            // A nested array or object throws before any text is built; an empty array passes and
            // yields an empty string.
            if (array.Any(t => !(t is JValue)))
            {
                throw new NotSupportedException();
            }

            StringBuilder stringBuilder = new StringBuilder();

            // Elements whose value is null, including JSON null, are dropped. The query is lazy,
            // so LastOrDefault enumerates it once and the loop enumerates it again.
            var nonNullElements = array.Cast<JValue>().Where(v => v.Value != null);
            JValue lastItem = nonNullElements.LastOrDefault();

            foreach (var jvalue in nonNullElements)
            {
                stringBuilder.Append(jvalue.Value.ToString());

                // A separator follows every kept element except the last, so [1, null, "a"] yields
                // "1", a newline, then "a".
                if (jvalue != lastItem)
                {
                    stringBuilder.Append(Environment.NewLine);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// A single-property object whose name matches one of the six known type names is converted
        /// to that type. A match whose inner token cannot be converted throws rather than falling
        /// back. A one-property object can match at most one branch, so the order of the checks
        /// does not change the result.
        /// </summary>
        private static object ConvertToValue(JObject obj)
        {
            object value = null;

            if (obj.Properties().Count() == 1)
            {
                // All custom datatypes will be serialized objects with a single property;
                // that property name is the name of the original datatype.
                JToken inner;
                if (obj.TryGetValue(s_colorProperty, out inner))
                {
                    Color? color = default(Color?);
                    if (TryConvertToColor(inner, out color))
                    {
                        // TryConvertToColor returns true only when the nullable has a value, so
                        // reading Value here cannot fail.
                        value = color.Value;
                    }
                    else
                    {
                        throw new NotSupportedException("Failed to convert token to a Color.");
                    }
                }
                else if (obj.TryGetValue(s_richTextProperty, out inner))
                {
                    RichText richText = null;
                    if (TryConvertToRichText(inner, out richText))
                    {
                        value = richText;
                    }
                    else
                    {
                        throw new NotSupportedException("Failed to convert token to a RichText.");
                    }
                }
                else if (obj.TryGetValue(s_tableProperty, out inner))
                {
                    Table table = null;
                    if (TryConvertToTable(inner, out table))
                    {
                        value = table;
                    }
                    else
                    {
                        throw new NotSupportedException("Failed to convert token to a Table.");
                    }
                }
                else if (obj.TryGetValue(s_stringTableProperty, out inner))
                {
                    // Each table branch picks its TryConvertToTable overload by the declared type
                    // of the out variable.
                    StringTable table = null;
                    if (TryConvertToTable(inner, out table))
                    {
                        value = table;
                    }
                    else
                    {
                        throw new NotSupportedException("Failed to convert token to a Table.");
                    }
                }
                else if (obj.TryGetValue(s_stringNumTableProperty, out inner))
                {
                    BaseTable<string, double> table = null;
                    if (TryConvertToTable(inner, out table))
                    {
                        value = table;
                    }
                    else
                    {
                        throw new NotSupportedException("Failed to convert token to a Table.");
                    }
                }
                else if (obj.TryGetValue(s_numStringTableProperty, out inner))
                {
                    BaseTable<double, string> table = null;
                    if (TryConvertToTable(inner, out table))
                    {
                        value = table;
                    }
                    else
                    {
                        throw new NotSupportedException("Failed to convert token to a Table.");
                    }
                }
            }

            // Reached for an empty object, an object with two or more properties, or a single
            // property with an unknown name. A converter that succeeded never leaves value null,
            // so a recognised object never lands here.
            if (value == null)
            {
                ReportDictionary reportDictionary = new ReportDictionary();
                foreach (var jproperty in obj.Properties())
                {
                    // Values are stored as their token's ToString text, so nested objects or
                    // arrays become JSON text rather than converted values. JObject keeps property
                    // names unique, so no entry is overwritten.
                    reportDictionary[jproperty.Name] = jproperty.Value.ToString();
                }
                value = reportDictionary;
            }

            return value;
        }

        #endregion ConvertToValue Methods

        #region TryConvertToColor Method

        /// <summary>
        /// Accepts only a string token of the form "0x" plus eight hex digits. Any other input
        /// leaves color null and returns false rather than throwing; only a null token throws.
        /// </summary>
        public static bool TryConvertToColor(JToken token, out Color? color)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            color = default(Color?);
            if (token.Type == JTokenType.String)
            {
                string value = (string)token;
                // Ten characters with a leading "0x" leave eight hex digits, two each for alpha,
                // red, green and blue. For example, "0xFF336699" gives A=255, R=51, G=102, B=153.
                if (!String.IsNullOrEmpty(value)
                    && (value.Length == s_propertyLength)
                    && value.StartsWith(s_hexPrefix, StringComparison.Ordinal))
                {
                    //  Create the colour from hex values:

                    string aHex = value.Substring(2, 2);
                    string rHex = value.Substring(4, 2);
                    string gHex = value.Substring(6, 2);
                    string bHex = value.Substring(8, 2);
                    byte a, r, g, b;
                    // Parsing uses the invariant culture and stops at the first pair that is not
                    // hex, such as in "0xGG000000", leaving color null so the method returns
                    // false.
                    if (Byte.TryParse(aHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a)
                        && Byte.TryParse(rHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
                        && Byte.TryParse(gHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
                        && Byte.TryParse(bHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                    {
                        color = Color.FromArgb(a, r, g, b);
                    }
                }
            }
            return color.HasValue;
        }

        #endregion TryConvertToColor Method

        #region TryConvertToRichText Method

        /// <summary>
        /// Any string, including an empty one, is wrapped in a RichText; only a non-string token
        /// returns false.
        /// </summary>
        public static bool TryConvertToRichText(JToken token, out RichText richText)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            richText = null;
            if (token.Type == JTokenType.String)
            {
                richText = new RichText((string)token);
            }
            return (richText != null);
        }

        #endregion TryConvertToRichText Method

        #region TryConvertToTable Methods

        /// <summary>
        /// The section count decides the layout: four sections give a one-axis table and five give
        /// a two-axis table. A non-string token returns false, and any other count throws.
        /// </summary>
        public static bool TryConvertToTable(JToken token, out Table table)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            table = null;
            if (token.Type == JTokenType.String)
            {
                // Sections are separated by the exact sequence "; " and empty sections are kept,
                // so a name or value containing "; " shifts the count into another layout or an
                // exception.
                string[] sections = ((string)token).Split(s_sectionsSplit, StringSplitOptions.None);
                // The four sections are, in order, axis indexes, values, orientation text and axis
                // name.
                if (sections.Length == 4)
                {
                    string axis0 = sections[0];
                    // The first seven characters of the values section are skipped before
                    // splitting, and a shorter section throws ArgumentOutOfRangeException.
                    string val = sections[1].Substring(7);
                    string format = sections[2];
                    string axis1 = sections[3];

                    // Numbers are comma-separated and parsed with the invariant culture, so
                    // "0,10.5,20" gives 0, 10.5 and 20. An empty item from a doubled or trailing
                    // comma makes Double.Parse throw FormatException. Because Select is lazy, that
                    // happens when the sequence is first enumerated, not on this line.
                    IEnumerable<double> axis0Indexes = axis0.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));
                    IEnumerable<double> values = val.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));
                    // Only the exact text "Orientation h" selects horizontal; any other
                    // orientation text gives vertical.
                    table = new Table(axis0Indexes, values, format == s_horizontal ? Orientation.Horizontal : Orientation.Vertical) { Axis1Name = axis1 };
                }
                else if (sections.Length == 5)
                {
                    // The five sections are, in order, the two index lists, the values, and the
                    // names assigned to Axis1Name and Axis2Name.
                    string axis0 = sections[0];
                    string axis1 = sections[1];
                    string val = sections[2].Substring(7);
                    string axis0Name = sections[3];
                    string axis1Name = sections[4];

                    IEnumerable<double> axis0Indexes = axis0.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));
                    IEnumerable<double> axis1Indexes = axis1.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));
                    IEnumerable<double> values = val.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));
                    table = new Table(axis0Indexes, axis1Indexes, values) { Axis1Name = axis0Name, Axis2Name = axis1Name };
                }
                else
                {
                    // A string token therefore either yields a table or raises an exception; false
                    // comes only from a non-string token.
                    throw new NotSupportedException();
                }
            }
            return (table != null);
        }

        // StringTable
        public static bool TryConvertToTable(JToken token, out StringTable stringTable)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            // Indexes and values stay strings, split on the three-character sequence quote, comma,
            // quote, and follow the same section layout as the numeric Table overload.
            stringTable = null;
            if (token.Type == JTokenType.String)
            {
                string[] sections = ((string)token).Split(s_sectionsSplit, StringSplitOptions.None);
                if (sections.Length == 4)
                {
                    string axis0 = sections[0];
                    string val = sections[1].Substring(7);
                    string format = sections[2];
                    string axis1 = sections[3];

                    // For example, "a','b','c" gives "a", "b" and "c". Characters before the first
                    // separator or after the last stay on the first or last item. Nothing is
                    // parsed, so only a wrong section count or a short values section can throw.
                    IEnumerable<string> axis0Indexes = axis0.Split(s_stringSplit, StringSplitOptions.None);
                    IEnumerable<string> values = val.Split(s_stringSplit, StringSplitOptions.None);
                    stringTable = new StringTable(axis0Indexes, values, format == s_horizontal ? Orientation.Horizontal : Orientation.Vertical) { Axis1Name = axis1 };
                }
                else if (sections.Length == 5)
                {
                    string axis0 = sections[0];
                    string axis1 = sections[1];
                    string val = sections[2].Substring(7);
                    string axis0Name = sections[3];
                    string axis1Name = sections[4];

                    IEnumerable<string> axis0Indexes = axis0.Split(s_stringSplit, StringSplitOptions.None);
                    IEnumerable<string> axis1Indexes = axis1.Split(s_stringSplit, StringSplitOptions.None);
                    IEnumerable<string> values = val.Split(s_stringSplit, StringSplitOptions.None);
                    stringTable = new StringTable(axis0Indexes, axis1Indexes, values) { Axis1Name = axis0Name, Axis2Name = axis1Name };
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            return (stringTable != null);
        }

        // StringDoubleTable
        public static bool TryConvertToTable(JToken token, out BaseTable<string, double> table)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            table = null;
            if (token.Type == JTokenType.String)
            {
                // Axis indexes are split as strings on quote, comma, quote, while values are
                // comma-separated doubles parsed with the invariant culture.
                string[] sections = ((string)token).Split(s_sectionsSplit, StringSplitOptions.None);
                if (sections.Length == 4)
                {
                    string axis0 = sections[0];
                    string val = sections[1].Substring(7);
                    string format = sections[2];
                    string axis1 = sections[3];

                    IEnumerable<string> axis0Indexes = axis0.Split(s_stringSplit, StringSplitOptions.None);
                    // Empty numeric items throw FormatException when the lazy sequence is
                    // enumerated, as in the Table overload.
                    IEnumerable<double> values = val.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));

                    table = new BaseTable<string, double>(axis0Indexes, values, format == s_horizontal ? Orientation.Horizontal : Orientation.Vertical)
                    {
                        Axis1Name = axis1
                    };
                }
                else if (sections.Length == 5)
                {
                    string axis0 = sections[0];
                    string axis1 = sections[1];
                    string val = sections[2].Substring(7);
                    string axis0Name = sections[3];
                    string axis1Name = sections[4];

                    IEnumerable<string> axis0Indexes = axis0.Split(s_stringSplit, StringSplitOptions.None);
                    IEnumerable<string> axis1Indexes = axis1.Split(s_stringSplit, StringSplitOptions.None);
                    IEnumerable<double> values = val.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));

                    table = new BaseTable<string, double>(axis0Indexes, axis1Indexes, values)
                    {
                        Axis1Name = axis0Name,
                        Axis2Name = axis1Name
                    };
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            return (table != null);
        }

        // DoubleStringTable
        public static bool TryConvertToTable(JToken token, out BaseTable<double, string> table)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            table = null;
            if (token.Type == JTokenType.String)
            {
                // This reverses the previous overload: axis indexes are comma-separated invariant
                // doubles and values are quote-comma-quote separated strings.
                string[] sections = ((string)token).Split(s_sectionsSplit, StringSplitOptions.None);
                if (sections.Length == 4)
                {
                    string axis0 = sections[0];
                    string val = sections[1].Substring(7);
                    string format = sections[2];
                    string axis1 = sections[3];

                    IEnumerable<double> axis0Indexes = axis0.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));
                    IEnumerable<string> values = val.Split(s_stringSplit, StringSplitOptions.None);

                    table = new BaseTable<double, string>(axis0Indexes, values, format == s_horizontal ? Orientation.Horizontal : Orientation.Vertical)
                    {
                        Axis1Name = axis1
                    };
                }
                else if (sections.Length == 5)
                {
                    string axis0 = sections[0];
                    string axis1 = sections[1];
                    string val = sections[2].Substring(7);
                    string axis0Name = sections[3];
                    string axis1Name = sections[4];

                    // In the two-axis layout both index lists are numeric and only the cell values
                    // are strings.
                    IEnumerable<double> axis0Indexes = axis0.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));
                    IEnumerable<double> axis1Indexes = axis1.Split(s_numericSplit).Select(v => Double.Parse(v, CultureInfo.InvariantCulture));
                    IEnumerable<string> values = val.Split(s_stringSplit, StringSplitOptions.None);

                    table = new BaseTable<double, string>(axis0Indexes, axis1Indexes, values)
                    {
                        Axis1Name = axis0Name,
                        Axis2Name = axis1Name
                    };
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            return (table != null);
        }

        #endregion TryConvertToTable Methods

        #endregion Public Methods

        #region Private Statics

        #region String Properties

        /// <summary>
        /// Separator for string items, so a plain comma inside an item stays part of it.
        /// </summary>
        private static String[] s_stringSplit = new String[] { "','" };
        /// <summary>
        /// Numeric items use a bare comma, which only works because numbers are parsed with the
        /// invariant culture and its dot decimal separator.
        /// </summary>
        private static Char[] s_numericSplit = new Char[] { ',' };
        /// <summary>
        /// Separator between the sections of a table string, matched exactly with no options for
        /// trimming.
        /// </summary>
        private static String[] s_sectionsSplit = new String[] { "; " };

        /// <summary>
        /// A colour string is "0x" plus eight hex digits, ten characters in all.
        /// </summary>
        private const int s_propertyLength = 10;
        private const String s_hexPrefix = "0x";
        /// <summary>
        /// JObject.TryGetValue matches these names exactly to pick a converter in
        /// ConvertToValue(JObject).
        /// </summary>
        private const String s_colorProperty = "ARGB";
        private const String s_richTextProperty = "RichText";
        private const String s_tableProperty = "Table";
        private const String s_stringTableProperty = "StringTable";
        private const String s_stringNumTableProperty = "BaseTable<string, double>";
        private const String s_numStringTableProperty = "BaseTable<double, string>";
        private const String s_numericValuesPattern = @"(-?\d*\.{0,1}\d+,?)+";
        private const String s_stringValuesPattern = ".*";
        /// <summary>
        /// Compared with ==, so case and spacing must match exactly for horizontal orientation.
        /// </summary>
        private const String s_horizontal = "Orientation h";

        #endregion String Properties

        #endregion Private Statics
    }
}
