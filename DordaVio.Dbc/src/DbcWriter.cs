/*
 * Serialises a DbcFile into DBC text, writing its sections in a fixed order: version header,
 * symbol list, bit timing, nodes, messages with their signals, comments, attribute definitions,
 * defaults, values and value descriptions. Output goes to a temporary file first, which is copied
 * over the target only after the writer has closed, so an exception while formatting leaves the
 * target untouched. Copy failures are logged and shown rather than thrown, and deletion of the
 * temporary file is attempted however the write ends. Messages are referenced everywhere through
 * GetCanId, so extended identifiers carry the same top-bit marker in every section.
 */
using DordaVio.Toolset;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Dbc
{
    public static class DbcWriter
    {
        private const string s_logSource = "DbcWriter";

        public static void Write(string filePath, DbcFile file)
        {
            // Null and empty paths are both rejected with ArgumentNullException, before any
            // temporary file exists.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            // GetTempFileName creates an empty file on disk, which is why the finally block below
            // must run even when formatting throws.
            string tempFilePath = Path.GetTempFileName();

            try
            {
                // The writer has to be disposed, which flushes and closes the temporary file,
                // before the copy runs; that is why the copy sits outside this using block.
                using (StreamWriter writer = File.CreateText(tempFilePath))
                {
                    WriteHeader(file, writer);

                    WriteNewSymbols(writer);

                    WriteBitTiming(writer);

                    WriteNodes(file, writer);

                    WriteMessages(file, writer);

                    WriteComments(file, writer);

                    WriteAttributes(file, writer);

                    WriteAttributeDefaults(file, writer);

                    WriteAttributeValues(file, writer);

                    WriteValueDescriptions(file, writer);
                }

                try
                {
                    // Overwrite is allowed, so an existing target is replaced as a whole. Only the
                    // two exception types below are caught here, and any other exception
                    // propagates after the finally cleanup.
                    File.Copy(tempFilePath, filePath, true);
                }
                catch (IOException exception)
                {
                    // The failure is reported to the user and swallowed, so Write returns
                    // normally.
                    FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, exception, DbcFileResources.Error_FailedToExportDBCFile);
                }
                catch (UnauthorizedAccessException exception)
                {
                    FileExceptionReporting.LogExceptionAndShowMessage(s_logSource, exception, DbcFileResources.Error_FailedToExportDBCFile);
                }
            }
            finally
            {
                tempFilePath.TryDelete();
            }
        }

        private static void WriteHeader(DbcFile file, StreamWriter writer)
        {
            // Version is placed between quotes as it stands; a null Version formats as empty text,
            // giving VERSION "".
            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\"", "VERSION", file.Version));
            writer.WriteLine();
        }

        private static void WriteNewSymbols(StreamWriter writer)
        {
            // A fixed keyword list that does not depend on the file's contents.
            writer.WriteLine("NS_ :");
            writer.WriteLine("BA_");
            writer.WriteLine("BA_DEF_");
            writer.WriteLine("BA_DEF_DEF_");
            writer.WriteLine("BA_DEF_DEF_REL_");
            writer.WriteLine("BA_DEF_SGTYPE_");
            writer.WriteLine("BA_REL_");
            writer.WriteLine("BA_SGTYPE_");
            writer.WriteLine("BO_TX_BU_");
            writer.WriteLine("BU_BO_REL_");
            writer.WriteLine("BU_EV_REL_");
            writer.WriteLine("BU_SG_REL_");
            writer.WriteLine("CAT_");
            writer.WriteLine("CAT_DEF_");
            writer.WriteLine("CM_");
            writer.WriteLine("ENVVAR_DATA_");
            writer.WriteLine("EV_DATA_");
            writer.WriteLine("FILTER");
            writer.WriteLine("NS_DESC_");
            writer.WriteLine("SGTYPE_");
            writer.WriteLine("SGTYPE_VAL_");
            writer.WriteLine("SG_MUL_VAL_");
            writer.WriteLine("SIGTYPE_VALTYPE_");
            writer.WriteLine("SIG_GROUP_");
            writer.WriteLine("SIG_TYPE_REF_");
            writer.WriteLine("SIG_VALTYPE_");
            writer.WriteLine("VAL_");
            writer.WriteLine("VAL_TABLE_");
            writer.WriteLine();
        }

        private static void WriteBitTiming(StreamWriter writer)
        {
            // The bit timing section is always written empty.
            writer.WriteLine("BS_:");
            writer.WriteLine();
        }

        private static void WriteNodes(DbcFile file, StreamWriter writer)
        {
            // Names come from each Node's Name rather than its dictionary key, and Distinct drops
            // repeats. With no nodes the line is "BU_: " with nothing after it.
            string nodeNames = string.Join(" ", file.Nodes.Select(n => n.Value.Name).Distinct());
            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1}", "BU_:", nodeNames));
            writer.WriteLine();
        }

        private static void WriteMessages(DbcFile file, StreamWriter writer)
        {
            foreach (Message message in file.Messages.Values)
            {
                // For an extended message with CanId 0x100, name Engine, 8 bytes and transmitter
                // ECU, this writes "BO_ 2147483904 Engine: 8 ECU".
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}: {3} {4}", "BO_", GetCanId(message), message.Name, message.LengthBytes, message.TransmitterNodeName));
                WriteSignals(message, writer);
                writer.WriteLine();
            }
        }

        private static void WriteSignals(Message message, StreamWriter writer)
        {
            // The second OrderByDescending becomes the primary key, so signals are sorted by
            // StartBit descending. Because LINQ sorting is stable, MuxIndex descending only breaks
            // ties between signals with equal start bits.
            foreach (Signal signal in message.Signals.Values.OrderByDescending(s => s.MuxIndex).OrderByDescending(s => s.StartBit))
            {
                string muxLetter = string.Empty;

                // A multiplexer switch gets "M" and a multiplexed signal gets "m" plus its index,
                // so index 3 gives "m3". A normal signal gets empty text, which leaves "SG_ Name :
                // " with a single space before the colon.
                switch (signal.MuxType)
                {
                    case MuxType.MultiplexerSwitch:
                        muxLetter = "M";
                        break;

                    case MuxType.Multiplexed:
                        muxLetter = string.Format(CultureInfo.InvariantCulture, "m{0}", signal.MuxIndex);
                        break;

                    case MuxType.Normal:
                        break;

                    default:
                        throw new UnexpectedEnumValueException("MuxType", (int)signal.MuxType, typeof(MuxType));
                }

                // "0" marks big-endian and "1" any other byte order; "+" marks unsigned and "-"
                // any other value type. For example, start bit 7, length 8, big-endian and
                // unsigned give "7|8@0+".
                string byteOrderDigit = signal.ByteOrder == ByteOrder.BigEndian ? "0" : "1";
                string dataTypeIndicator = signal.ValueType == ValueType.Unsigned ? "+" : "-";
                string signalLayout = string.Format(CultureInfo.InvariantCulture, "{0}|{1}@{2}{3}", signal.StartBit, signal.LengthBits, byteOrderDigit, dataTypeIndicator);
                // Gain is written first and Offset second, so a gain of 0.5 with an offset of -40
                // gives "(0.5,-40)".
                string offsetAndGain = string.Format(CultureInfo.InvariantCulture, "({0},{1})", signal.Gain, signal.Offset);
                string minAndMax = string.Format(CultureInfo.InvariantCulture, "[{0}|{1}]", signal.Min, signal.Max);
                // Receivers are comma-joined without spaces and with repeats removed, so A, B, A
                // gives "A,B".
                string receiverNodes = string.Format(CultureInfo.InvariantCulture, string.Join(",", signal.ReceiverNodes.Distinct()));

                // A full line looks like: SG_ Speed : 7|8@0+ (0.5,-40) [0|100] "km/h" A,B
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}: {3} {4} {5} \"{6}\" {7}", "SG_", signal.Name, muxLetter, signalLayout, offsetAndGain, minAndMax, signal.UnitString, receiverNodes));
            }
        }

        private static void WriteComments(DbcFile file, StreamWriter writer)
        {
            // Only nodes with a non-empty comment produce a CM_ BU_ line, and the comment text is
            // placed verbatim between quotes.
            foreach (Node node in file.Nodes.Values.Where(n => !string.IsNullOrEmpty(n.Comment)))
            {
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} \"{3}\";", "CM_", "BU_", node.Name, node.Comment));
            }

            foreach (Message message in file.Messages.Values)
            {
                if (!string.IsNullOrEmpty(message.Comment))
                {
                    // Comments refer to a message by the same identifier GetCanId gives its BO_
                    // line, so extended messages keep their top-bit marker here too.
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} \"{3}\";", "CM_", "BO_", GetCanId(message), message.Comment));
                }

                // A message's signal comments follow that message's own comment, ordered by
                // StartBit descending like its SG_ lines.
                foreach (Signal signal in message.Signals.Values.Where(s => !string.IsNullOrEmpty(s.Comment)).OrderByDescending(s => s.StartBit))
                {
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} \"{4}\";", "CM_", "SG_", GetCanId(message), signal.Name, signal.Comment));
                }
            }

            writer.WriteLine();
        }

        private static void WriteAttributes(DbcFile file, StreamWriter writer)
        {
            // Definitions are grouped by element type in the dictionary's enumeration order.
            // ElementType.All gets an empty object keyword, which produces lines such as: BA_DEF_
            // "Name" STRING; with two spaces after BA_DEF_.
            foreach (var elementGroup in file.Attributes)
            {
                string elementName = string.Empty;

                switch (elementGroup.Key)
                {
                    case ElementType.EnvironmentVariable:
                        elementName = "EV_";
                        break;

                    case ElementType.Message:
                        elementName = "BO_";
                        break;

                    case ElementType.Node:
                        elementName = "BU_";
                        break;

                    case ElementType.Signal:
                        elementName = "SG_";
                        break;

                    case ElementType.All:
                        break;

                    default:
                        throw new UnexpectedEnumValueException("elementType", (int)elementGroup.Key, typeof(ElementType));
                }

                // Each case casts to the derived class that matches AttributeType, so the type tag
                // and the runtime class must agree or the cast throws InvalidCastException.
                foreach (DbcAttribute attribute in elementGroup.Value.Values)
                {
                    switch (attribute.AttributeType)
                    {
                        case AttributeType.Enum:
                            // Values are joined into a quoted, comma-separated list, so Off and On
                            // give ENUM "Off","On".
                            string values = string.Join("\",\"", ((EnumAttribute)attribute).Values);
                            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} \"{2}\" ENUM \"{3}\";", "BA_DEF_", elementName, attribute.Name, values));
                            break;

                        case AttributeType.Hex:
                            HexAttribute hexAttribute = (HexAttribute)attribute;
                            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} \"{2}\" HEX {3} {4};", "BA_DEF_", elementName, attribute.Name, hexAttribute.Min, hexAttribute.Max));
                            break;

                        case AttributeType.Float:
                            FloatAttribute floatAttribute = (FloatAttribute)attribute;
                            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} \"{2}\" FLOAT {3} {4};", "BA_DEF_", elementName, attribute.Name, floatAttribute.Min, floatAttribute.Max));
                            break;

                        case AttributeType.Integer:
                            IntegerAttribute integerAttribute = (IntegerAttribute)attribute;
                            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} \"{2}\" INT {3} {4};", "BA_DEF_", elementName, attribute.Name, integerAttribute.Min, integerAttribute.Max));
                            break;

                        case AttributeType.String:
                            writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} \"{2}\" STRING;", "BA_DEF_", elementName, attribute.Name));
                            break;

                        default:
                            throw new UnexpectedEnumValueException("AttributeType", (int)attribute.AttributeType, typeof(AttributeType));
                    }
                }
            }

            writer.WriteLine();
        }

        private static void WriteAttributeDefaults(DbcFile file, StreamWriter writer)
        {
            foreach (var kvp in file.AttributeDefaults)
            {
                // Defaults are always quoted, whatever their type, unlike the BA_ values, which go
                // through FormatAttributeValue.
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" \"{2}\";", "BA_DEF_DEF_", kvp.Key, kvp.Value));
            }

            writer.WriteLine();
        }

        private static void WriteAttributeValues(DbcFile file, StreamWriter writer)
        {
            foreach (var kvp in file.AttributeValues)
            {
                // File-level values carry no object keyword, so Baudrate 500000 gives: BA_
                // "Baudrate" 500000;
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" {2};", "BA_", kvp.Key, FormatAttributeValue(kvp.Value)));
            }

            // Values are written for nodes first, then for each message followed by that message's
            // signals.
            foreach (Node node in file.Nodes.Values)
            {
                foreach (var kvp in node.AttributeValues)
                {
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" {2} {3} {4};", "BA_", kvp.Key, "BU_", node.Name, FormatAttributeValue(kvp.Value)));
                }
            }

            foreach (Message message in file.Messages.Values)
            {
                foreach (var kvp in message.AttributeValues)
                {
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" {2} {3} {4};", "BA_", kvp.Key, "BO_", GetCanId(message), FormatAttributeValue(kvp.Value)));
                }

                foreach (Signal signal in message.Signals.Values)
                {
                    foreach (var kvp in signal.AttributeValues)
                    {
                        // Signal values name both the message identifier and the signal, since a
                        // signal name alone is only meaningful within its message.
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" {2} {3} {4} {5};", "BA_", kvp.Key, "SG_", GetCanId(message), signal.Name, FormatAttributeValue(kvp.Value)));
                    }
                }
            }

            writer.WriteLine();
        }

        /// <summary>
        /// Text that parses as an int is written bare in invariant form, and anything else is
        /// quoted. For example, "42" gives 42, " 7" gives 7 because surrounding whitespace is
        /// accepted, and "1.5" gives "1.5" in quotes. Null fails to parse and becomes "".
        /// </summary>
        private static string FormatAttributeValue(string value)
        {
            string output = string.Empty;
            int intValue = int.MinValue;

            if (int.TryParse(value, out intValue))
            {
                output = intValue.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                output = string.Format(CultureInfo.InvariantCulture, "\"{0}\"", value);
            }

            return output;
        }

        private static void WriteValueDescriptions(DbcFile file, StreamWriter writer)
        {
            foreach (Message message in file.Messages.Values)
            {
                foreach (Signal signal in message.Signals.Values)
                {
                    // Signals without value descriptions produce no VAL_ line.
                    if (signal.ValueDescriptions.Any())
                    {
                        string values = string.Empty;

                        foreach (var kvp in signal.ValueDescriptions)
                        {
                            // Each entry appends a space, the key and the quoted text, so {0: Off,
                            // 1: On} on message 256 gives: VAL_ 256 Mode 0 "Off" 1 "On";
                            values += string.Format(CultureInfo.InvariantCulture, " {0} \"{1}\"", kvp.Key, kvp.Value);
                        }

                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}{3};", "VAL_", GetCanId(message), signal.Name, values));
                    }
                }
            }

            writer.WriteLine();
        }

        private static uint GetCanId(Message message)
        {
            uint canId = message.CanId;

            // Extended messages get bit 31 set, so CanId 0x1234 becomes 0x80001234 (2147488308),
            // while standard identifiers are written unchanged. This relies on CanId having bit 31
            // clear; otherwise the unchecked addition wraps.
            if (message.IsExtended)
            {
                canId += 0x80000000u;
            }

            return canId;
        }
    }
}
