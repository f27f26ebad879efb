/*
 * Reads a DBC text file into a DbcFile model, one section at a time in a fixed order: version, new
 * symbols, bit timing, nodes, value tables, messages with their signals and transmitters,
 * environment variables, signal types, comments, attribute definitions, defaults and values, value
 * descriptions and signal groups. Each section reader calls ReadToken or SkipUntilToken. Both move
 * a shared LineCountingTextFileReader forward line by line and rewind it when the wanted keyword
 * is missing, so a section is seen only if it comes after the one read before it. Split breaks a
 * line into parts and keeps quoted strings whole, and Parse<T> converts parts using the invariant
 * culture. Problems are passed either to reader.ReportWarning or to reader.ThrowError.
 * ReadAttributeDefaultValues relies on the attribute types that ReadAttributes records in a
 * thread-static map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DordaVio.Dbc
{
    /// <summary>
    /// Keeps no state between calls except s_attributeNameToDataType, which Parse replaces each
    /// time. Every reader below takes the DbcFile being filled and the shared reader, and moves the
    /// reader past whatever it consumes.
    /// </summary>
    public static class DbcParser
    {
        /// <summary>
        /// Returns the filled DbcFile. reportWarning is handed to the LineCountingTextFileReader,
        /// and every warning below goes out through reader.ReportWarning.
        /// </summary>
        public static DbcFile Parse(string fileName, Action<string> reportWarning)
        {
            // An empty name is also rejected with ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            // Only the existence check sits inside the try. The three handlers turn path-format
            // exceptions raised there into the invalid-name DbcParseException, while a file that
            // does not exist gets its own not-found message.
            try
            {
                if (!File.Exists(fileName))
                {
                    throw new DbcParseException(DbcFileResources.Error_InputFileNotFound);
                }
            }
            catch (ArgumentException)
            {
                throw new DbcParseException(DbcFileResources.Error_InputFileNameInvalid);
            }
            catch (PathTooLongException)
            {
                throw new DbcParseException(DbcFileResources.Error_InputFileNameInvalid);
            }
            catch (NotSupportedException)
            {
                throw new DbcParseException(DbcFileResources.Error_InputFileNameInvalid);
            }

            DbcFile file = new DbcFile();
            // A [ThreadStatic] field initializer runs only once, on the first thread that touches
            // the class. This assignment is therefore also what gives every other thread a
            // non-null map before ReadAttributes writes to it.
            s_attributeNameToDataType = new Dictionary<string, string>();

            // One reader is shared by every section reader. Its LineNumber is the only cursor, and
            // each section search starts wherever the previous one stopped.
            LineCountingTextFileReader reader = new LineCountingTextFileReader(fileName, reportWarning);

            // The first four sections are required and must appear in this order. A failed search
            // rewinds the reader and raises an error naming the missing keyword. For example, a
            // file with no BU_: line fails at the nodes step even if it contains messages.
            if (ReadHeader(file, reader))
            {
                if (ReadNewSymbols(file, reader))
                {
                    if (ReadBitTiming(file, reader))
                    {
                        if (ReadNodes(file, reader))
                        {
                            ReadValueTables(file, reader);

                            // Messages are optional. If no BO_ line follows, ReadMessages returns
                            // false and none of the later sections are read, and no error is
                            // raised. The results of the later readers are not used.
                            if (ReadMessages(file, reader))
                            {
                                // These readers run in a fixed order because the reader only moves
                                // forward. A CM_ line placed before the BO_ block, for instance,
                                // is passed over by the message search and never reaches
                                // ReadComments.
                                ReadEnvironmentVariables(file, reader);
                                ReadSignalTypes(file, reader);

                                ReadComments(file, reader);
                                ReadAttributes(file, reader);
                                ReadValueDescriptions(file, reader);
                                ReadSignalGroups(file, reader);
                            }
                        }
                        else
                        {
                            reader.ThrowError(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Error_FailedToFindXSection, "BU_:"));
                        }
                    }
                    else
                    {
                        reader.ThrowError(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Error_FailedToFindXSection, "BS_:"));
                    }
                }
                else
                {
                    reader.ThrowError(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Error_FailedToFindXSection, "NS_ :"));
                }
            }
            else
            {
                reader.ThrowError(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Error_FailedToFindXSection, "VERSION"));
            }

            return file;
        }

        /// <summary>
        /// Finds the first line anywhere ahead that starts with VERSION and stores its value.
        /// Returns false when there is none, which Parse treats as fatal.
        /// </summary>
        private static bool ReadHeader(DbcFile file, LineCountingTextFileReader reader)
        {
            string content;

            bool foundVersion = SkipUntilToken(reader, "VERSION", out content);

            if (foundVersion)
            {
                // The version is a quoted string; the quotes are the format's, not the value's
                // (DbcWriter puts them back).
                file.Version = content.Trim('"');
            }

            return foundVersion;
        }

        /// <summary>
        /// Matches only the NS_ : line itself, including its inner space, so a line written as NS_:
        /// does not match. Lines after it are not read here, and the BS_: search skips over them.
        /// </summary>
        private static bool ReadNewSymbols(DbcFile file, LineCountingTextFileReader reader)
        {
            string content;
            return SkipUntilToken(reader, "NS_ :", out content);
        }

        /// <summary>
        /// Only checks that a BS_: line exists; whatever follows the keyword is discarded.
        /// </summary>
        private static bool ReadBitTiming(DbcFile file, LineCountingTextFileReader reader)
        {
            string content;
            return SkipUntilToken(reader, "BS_:", out content);
        }

        /// <summary>
        /// For BU_: ECU1 ECU2; the content is ECU1 ECU2;. The semicolon is trimmed and the split
        /// yields ECU1 and ECU2. A name listed twice is kept once.
        /// </summary>
        private static bool ReadNodes(DbcFile file, LineCountingTextFileReader reader)
        {
            string content;
            bool foundList = SkipUntilToken(reader, "BU_:", out content);

            if (foundList)
            {
                content = content.TrimEnd(new[] { ';' });

                // List of nodes
                foreach (string nodeName in Split(reader, content))
                {
                    if (!file.Nodes.ContainsKey(nodeName))
                    {
                        file.Nodes.Add(nodeName, new Node(file, nodeName));
                    }
                }
            }

            return foundList;
        }

        /// <summary>
        /// Value tables are not stored. The first VAL_TABLE_ line is found by skipping, and the
        /// empty loop then reads each following line that starts with VAL_TABLE_, stopping at the
        /// first that does not. This matters only because the BO_ search begins where this one
        /// ends.
        /// </summary>
        private static void ReadValueTables(DbcFile file, LineCountingTextFileReader reader)
        {
            string content;
            bool foundValueTable = SkipUntilToken(reader, "VAL_TABLE_", out content);

            if (foundValueTable)
            {
                do
                {
                } while (ReadToken(reader, "VAL_TABLE_", out content));
            }
        }

        /// <summary>
        /// Reads the block of consecutive BO_ headers. ReadSignals reads the SG_ lines under each
        /// header. The loop continues only while the very next line starts with BO_ followed by
        /// whitespace. Returns whether any BO_ line was found; when one was, the BO_TX_BU_ lines
        /// after the block are consumed as well.
        /// </summary>
        private static bool ReadMessages(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "BO_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                    content = content.TrimEnd(new[] { ';' });

                    IList<string> messageDescriptionParts = Split(reader, content);

                    // Message block: BO_ <CAN ID> <name>: <length> <transmitter>, followed by its SG_ lines
                    if (messageDescriptionParts.Count >= 4)
                    {
                        // Bit 31 marks an extended ID and the low 29 bits are the identifier. For
                        // example, 0x80000123 (2147483939) gives isExtended true and
                        // extractedCanId 0x123 (291).
                        uint canId = Parse<uint>(reader, messageDescriptionParts[0], DbcFileResources.Name_CanId);

                        bool isExtended = (canId & 0x80000000) != 0;
                        uint extractedCanId = canId & 0x1FFFFFFF;

                        // The name part carries its colon, so EngineData: becomes EngineData. The
                        // transmitter is stored as written and is not checked against file.Nodes.
                        string name = messageDescriptionParts[1].TrimEnd(new[] { ':' });
                        uint lengthBytes = Parse<uint>(reader, messageDescriptionParts[2], DbcFileResources.Name_LengthBytes);

                        Message message = new Message(file, name)
                        {
                            CanId = extractedCanId,
                            IsExtended = isExtended,
                            LengthBytes = lengthBytes,
                            TransmitterNodeName = messageDescriptionParts[3]
                        };

                        // This call must consume every SG_ line of the message, because the next
                        // ReadToken for BO_ looks only at the very next line.
                        ReadSignals(reader, file, message);

                        // This is checked only after all signals are read, because the switch may
                        // be listed before or after the multiplexed signals.
                        if (message.Signals.Values.Any(s => s.MuxType == MuxType.MultiplexerSwitch))
                        {
                            if (!message.Signals.Values.Any(s => s.MuxType == MuxType.Multiplexed))
                            {
                                reader.ReportWarning(DbcFileResources.Warning_MessageContainsMuxSwitchWithNoMuxSignals);
                            }
                        }

                        // Messages are keyed by the raw ID including bit 31, not by
                        // extractedCanId. Later CM_, BA_, VAL_ and SIG_GROUP_ lookups therefore
                        // have to use the ID exactly as it is written on the BO_ line.
                        file.Messages.Add(canId, message);

                        // A zero-length message is still added. After the warning, the message and
                        // every one of its signals are marked disabled.
                        if (lengthBytes == 0)
                        {
                            reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_ZeroLengthMessage, name));
                            message.IsEnabled = false;

                            foreach (Signal s in message.Signals.Values)
                            {
                                s.IsEnabled = false;
                            }
                        }
                    }
                    else
                    {
                        // A header with fewer than four parts is warned about and not added, and
                        // no signals are read for it.
                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Message));
                    }
                } while (ReadToken(reader, "BO_", out content));
            }

            if (foundList)
            {
                // Runs only when messages were found, and its result is ignored.
                ReadMessageTransmitters(file, reader);
            }

            return foundList;
        }

        /// <summary>
        /// Skips ahead to the first BO_TX_BU_ line, then reads the consecutive lines that start
        /// with it and keeps nothing. If there is none, the reader is rewound to where the search
        /// started.
        /// </summary>
        private static bool ReadMessageTransmitters(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "BO_TX_BU_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                } while (ReadToken(reader, "BO_TX_BU_", out content));
            }

            return foundList;
        }

        /// <summary>
        /// Reads consecutive EV_ lines into file.EnvironmentVariables, then looks for the
        /// ENVVAR_DATA_ block. foundList starts out true, so ENVVAR_DATA_ is searched even when no
        /// EV_ line exists, and the method returns the result of that search.
        /// </summary>
        private static bool ReadEnvironmentVariables(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = true;
            string content;

            bool foundSection = SkipUntilToken(reader, "EV_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                    // Cleanup any trailing semicolumn
                    content = content.TrimEnd(new[] { ';' });

                    // Split line
                    IList<string> variableDescriptionParts = Split(reader, content);
                    // Check the number of parts we got back from the split
                    if (variableDescriptionParts.Count >= 8)
                    {
                        // Now let's parse all parts individually
                        EnvironmentVariable variable = new EnvironmentVariable(file, variableDescriptionParts[0].TrimEnd(new[] { ':' }));

                        // For a line like Temp: 0 [0|100] "C" 20 7 RW ECU1, which splits into
                        // eight parts, the type number 0 is parsed as an int and cast to
                        // EnvironmentVariableType.
                        variable.EnvironmentVariableType = (EnvironmentVariableType)Parse<int>(reader, variableDescriptionParts[1], DbcFileResources.Name_EnvironmentVariableType);
                        // [0|100] loses its brackets and splits at the bar, giving Min 0 and Max
                        // 100.
                        string[] limits = variableDescriptionParts[2].TrimStart(new[] { '[' }).TrimEnd(new[] { ']' }).Split(new[] { '|' });
                        variable.Min = Parse<double>(reader, limits[0], DbcFileResources.Name_Min);
                        variable.Max = Parse<double>(reader, limits[1], DbcFileResources.Name_Max);
                        // Unit and initial value are kept as raw strings. Split has already
                        // removed the quotes, so "" gives an empty unit. Part 5 (7 in the example)
                        // is not read, part 6 becomes AccessType, and every part from 7 on becomes
                        // an access node.
                        variable.UnitString = variableDescriptionParts[3];
                        variable.InitialValue = variableDescriptionParts[4];
                        variable.AccessType = variableDescriptionParts[6];

                        string[] accessNodesParts = variableDescriptionParts.Skip(7).ToArray();
                        variable.AccessNodes.AddRange(accessNodesParts);

                        file.EnvironmentVariables.Add(variable.Name, variable);
                    }
                    else
                    {
                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_EnvironmentVariable));
                    }
                    // Get next line
                } while (ReadToken(reader, "EV_", out content));
            }

            if (foundList)
            {
                foundList = ReadEnvironmentVariablesData(file, reader);
            }

            return foundList;
        }

        /// <summary>
        /// Consumes the ENVVAR_DATA_ lines without storing them. Returns false, and leaves the
        /// reader where it was, when there are none.
        /// </summary>
        private static bool ReadEnvironmentVariablesData(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "ENVVAR_DATA_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                } while (ReadToken(reader, "ENVVAR_DATA_", out content));
            }

            return foundList;
        }

        /// <summary>
        /// Same pattern for SGTYPE_ lines: they are located, consumed and discarded.
        /// </summary>
        private static bool ReadSignalTypes(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "SGTYPE_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                } while (ReadToken(reader, "SGTYPE_", out content));
            }

            return foundList;
        }

        /// <summary>
        /// Reads the SG_ lines that directly follow a message header, one per iteration, and stops
        /// at the first line that does not start with SG_ plus whitespace. A full line looks like
        /// Speed m2 : 0|8@1+ (0.5,-40) [-40|87.5] "km/h" ECU1,ECU2.
        /// </summary>
        private static void ReadSignals(LineCountingTextFileReader reader, DbcFile file, Message message)
        {
            string content;

            while (ReadToken(reader, "SG_", out content))
            {
                content = content.TrimEnd(new[] { ';' });

                // We need to find the colon before we do any further splits, since
                // there may be user defined names with spaces that shouldn't be split.
                int colonIndex = content.IndexOf(':');
                // In the example, part1 is Speed m2, which holds the name and an optional
                // multiplex marker. part2 holds everything after the colon: bit layout, scaling,
                // range, unit and receivers.
                string part1 = content.Substring(0, colonIndex).Trim();
                string part2 = content.Substring(colonIndex + 1).Trim();

                IList<string> signalNameAndMuxParts = Split(reader, part1);
                // The first part is always the name. A name with no marker leaves the signal not
                // multiplexed.
                Signal signal = new Signal(file, message, signalNameAndMuxParts[0]);


                // With exactly two parts, the second is the marker. M makes this signal the
                // switch. m2 makes it multiplexed with MuxIndex 2, parsed after dropping the
                // leading character. Any other part count leaves MuxType unchanged.
                if (signalNameAndMuxParts.Count == 2)
                {
                    if (signalNameAndMuxParts[1] == "M")
                    {
                        signal.MuxType = MuxType.MultiplexerSwitch;

                        // This runs before the signal is added to message.Signals, so it only
                        // finds an earlier M in the same message. A second switch is an error.
                        if (message.Signals.Values.Any(s => s.MuxType == MuxType.MultiplexerSwitch))
                        {
                            reader.ThrowError(DbcFileResources.Error_MessageContainsMoreThanOneMuxSwitch);
                        }
                    }
                    else
                    {
                        int muxIndex = Parse<int>(reader, signalNameAndMuxParts[1].Substring(1), DbcFileResources.Name_MuxIndex);
                        signal.MuxType = MuxType.Multiplexed;
                        signal.MuxIndex = muxIndex;
                    }
                }

                // For the example, the split gives 0|8@1+, (0.5,-40), [-40|87.5], km/h and
                // ECU1,ECU2. Fewer than five parts only produces a warning.
                IList<string> messageDescriptionParts = Split(reader, part2);
                if (messageDescriptionParts.Count >= 5)
                {
                    string startBitToken = messageDescriptionParts[0];

                    // Regex.Split keeps captured text, and each digit run is captured by the first
                    // alternative. So 0|8@1+ becomes "", 0, |, 8, @, 1, +. Index 1 is the start
                    // bit, 3 the length, 5 the byte-order digit and 6 the sign.
                    string[] definitionParts = s_definitionRegEx.Split(startBitToken);

                    signal.StartBit = Parse<uint>(reader, definitionParts[1], DbcFileResources.Name_StartBit);
                    signal.LengthBits = Parse<uint>(reader, definitionParts[3], DbcFileResources.Name_LengthBits);
                    // 0 maps to BigEndian and any other digit to LittleEndian. + maps to Unsigned
                    // and anything else to Signed.
                    signal.ByteOrder = (definitionParts[5] == "0" ? ByteOrder.BigEndian : ByteOrder.LittleEndian);
                    signal.ValueType = (definitionParts[6] == "+" ? ValueType.Unsigned : ValueType.Signed);

                    // (0.5,-40) gives Gain 0.5 and Offset -40. Both are parsed with the invariant
                    // culture, so the decimal separator is always a dot.
                    string[] tokensParts = messageDescriptionParts[1].TrimStart(new[] { '(' }).TrimEnd(new[] { ')' }).Split(new[] { ',' });
                    signal.Gain = Parse<double>(reader, tokensParts[0], DbcFileResources.Name_Gain);
                    signal.Offset = Parse<double>(reader, tokensParts[1], DbcFileResources.Name_Offset);

                    string[] rangeParts = messageDescriptionParts[2].TrimStart(new[] { '[' }).TrimEnd(new[] { ']' }).Split(new[] { '|' });
                    signal.Min = Parse<double>(reader, rangeParts[0], DbcFileResources.Name_Min);
                    signal.Max = Parse<double>(reader, rangeParts[1], DbcFileResources.Name_Max);

                    signal.UnitString = messageDescriptionParts[3];
                    // Receivers are comma-separated inside a single part and each one is trimmed,
                    // so ECU1,ECU2 adds ECU1 and ECU2.
                    signal.ReceiverNodes.AddRange(messageDescriptionParts[4].Split(new[] { ',' }).Select(receiver => receiver.Trim()));

                    // A repeated name with the same start bit and length is treated as a
                    // duplicate: it is warned about and the first definition stays. The same name
                    // with a different layout is an error.
                    if (message.Signals.ContainsKey(signal.Name))
                    {
                        Signal existingSignal = message.Signals[signal.Name];
                        if (existingSignal.StartBit == signal.StartBit && existingSignal.LengthBits == signal.LengthBits)
                        {
                            reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundDuplicateSignal, signal.Name, message.Name));
                        }
                        else
                        {
                            reader.ThrowError(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Error_FoundDifferentSignalsWithSameName, signal.Name, message.Name));
                        }
                    }
                    else
                    {
                        message.Signals.Add(signal.Name, signal);
                    }
                }
                else
                {
                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Signal));
                }
            }
        }

        /// <summary>
        /// Reads consecutive CM_ lines, which MatchUpQuotes may have joined across several physical
        /// lines, and attaches the text to the element named. CM_ SG_ 291 Speed "Vehicle speed";
        /// splits into SG_, 291, Speed and Vehicle speed.
        /// </summary>
        private static bool ReadComments(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "CM_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                    content = content.TrimEnd(new[] { ';' });

                    IList<string> commentParts = Split(reader, content);
                    
                    if (commentParts.Count >= 1)
                    {
                        string elementType = commentParts[0];

                        // A comment with no element keyword, such as CM_ "text";, has its text as
                        // the first part. It matches no case and is dropped without a warning, as
                        // is any unknown keyword.
                        switch (elementType)
                        {
                            case "BU_":
                                // Too few parts, or a node that is not in file.Nodes, only
                                // produces a warning. A later comment for the same element
                                // replaces the earlier one.
                                if (commentParts.Count >= 3)
                                {
                                    string nodeName = commentParts[1];
                                    string comment = commentParts[2];

                                    Node node;
                                    if (file.Nodes.TryGetValue(nodeName, out node))
                                    {
                                        node.Comment = comment;
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Node, nodeName, DbcFileResources.Name_Comment));
                                    }
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Comment));
                                }

                                break;
                            case "BO_":
                                if (commentParts.Count >= 3)
                                {
                                    // The ID is looked up against the raw message keys, so an
                                    // extended message must be given with bit 31 set, as on its
                                    // BO_ line.
                                    uint messageId = Parse<uint>(reader, commentParts[1], DbcFileResources.Name_CanId);
                                    string comment = commentParts[2];

                                    Message message;
                                    if (file.Messages.TryGetValue(messageId, out message))
                                    {
                                        message.Comment = comment;
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Message, messageId, DbcFileResources.Name_Comment));
                                    }
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Comment));
                                }
                                break;
                            case "SG_":
                                // Signal comments need four parts: keyword, message ID, signal
                                // name and text. The message is looked up first, and each level
                                // that is missing gets its own warning.
                                if (commentParts.Count >= 4)
                                {
                                    uint messageId = Parse<uint>(reader, commentParts[1], DbcFileResources.Name_CanId);
                                    string signalName = commentParts[2];
                                    string comment = commentParts[3];

                                    Message message;
                                    if (file.Messages.TryGetValue(messageId, out message))
                                    {
                                        Signal signal;
                                        if (message.Signals.TryGetValue(signalName, out signal))
                                        {
                                            signal.Comment = comment;
                                        }
                                        else
                                        {
                                            reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Signal, signalName, DbcFileResources.Name_Comment));
                                        }
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Message, messageId, DbcFileResources.Name_Comment));
                                    }
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Comment));
                                }
                                break;
                            // Names are looked up as written. ReadEnvironmentVariables stored them
                            // with the trailing colon removed.
                            case "EV_":
                                if (commentParts.Count >= 3)
                                {
                                    string environmentVariableName = commentParts[1];
                                    string comment = commentParts[2];

                                    EnvironmentVariable environmentVariable;
                                    if (file.EnvironmentVariables.TryGetValue(environmentVariableName, out environmentVariable))
                                    {
                                        environmentVariable.Comment = comment;
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_EnvironmentVariable, environmentVariableName, DbcFileResources.Name_Comment));
                                    }
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Comment));
                                }
                                break;
                        }
                    }
                    else
                    {
                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Comment));
                    }
                } while (ReadToken(reader, "CM_", out content));
            }

            return foundList;
        }

        /// <summary>
        /// Reads consecutive BA_DEF_ lines into typed attribute definitions grouped by element
        /// type, and records each name's data type. It then reads the BA_DEF_DEF_ and BA_ blocks,
        /// so defaults and attribute values are read only when at least one definition exists.
        /// </summary>
        private static bool ReadAttributes(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "BA_DEF_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                    content = content.TrimEnd(new[] { ';' });

                    IList<string> attributeParts = Split(reader, content);

                    string elementType = string.Empty; // BA_DEF_:          applies to all
                    // A definition for the whole file starts with its quoted name. Otherwise the
                    // first part is the element keyword and is removed. For example, BO_
                    // "GenMsgCycleTime" INT 0 65535 leaves GenMsgCycleTime, INT, 0 and 65535.
                    if (!content.StartsWith("\"", StringComparison.Ordinal))
                    {
                        // BA_DEF_ BU_:     applies to nodes
                        // BA_DEF_ BO_:     applies to messages
                        // BA_DEF_ SG_:     applies to signals
                        // BA_DEF_ EV_:     applies to environment variables
                        elementType = attributeParts[0];
                        attributeParts = attributeParts.Skip(1).ToList();
                    }

                    if (attributeParts.Count >= 2)
                    {
                        string name = attributeParts[0];
                        string dataType = attributeParts[1];

                        DbcAttribute attribute = null;
                        // The type is recorded before the parts are validated. A definition with
                        // too few parts, or with a type that matches no case, still sets the type
                        // used to check its default. A later definition with the same name
                        // overwrites the recorded type.
                        s_attributeNameToDataType[name] = dataType;

                        switch (dataType)
                        {
                            case "INT":
                                if (attributeParts.Count >= 4)
                                {
                                    string minimum = attributeParts[2];
                                    string maximum = attributeParts[3];

                                    attribute = new IntegerAttribute(name) { Min = Parse<int>(reader, minimum, DbcFileResources.Name_Min), Max = Parse<int>(reader, maximum, DbcFileResources.Name_Max) };
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Attribute));
                                }
                                break;
                            case "HEX":
                                if (attributeParts.Count >= 4)
                                {
                                    string minimum = attributeParts[2];
                                    string maximum = attributeParts[3];

                                    // HEX limits are parsed as decimal ints, the same way as INT;
                                    // only the attribute class differs.
                                    attribute = new HexAttribute(name) { Min = Parse<int>(reader, minimum, DbcFileResources.Name_Min), Max = Parse<int>(reader, maximum, DbcFileResources.Name_Max) };
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Attribute));
                                }
                                break;
                            case "FLOAT":
                                if (attributeParts.Count >= 4)
                                {
                                    string minimum = attributeParts[2];
                                    string maximum = attributeParts[3];

                                    attribute = new FloatAttribute(name) { Min = Parse<float>(reader, minimum, DbcFileResources.Name_Min), Max = Parse<float>(reader, maximum, DbcFileResources.Name_Max) };
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Attribute));
                                }
                                break;
                            case "ENUM":
                                if (attributeParts.Count >= 3)
                                {
                                    // For ENUM "Off","On" the values come out as Off and On. The
                                    // comma between them sets a word start in Split, but no space
                                    // follows to close it, so it is never emitted as a part.
                                    string[] enumValues = attributeParts.Skip(2).ToArray();

                                    EnumAttribute enumAttribute = new EnumAttribute(name);
                                    enumAttribute.Values.AddRange(enumValues);
                                    attribute = enumAttribute;
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Attribute));
                                }
                                break;
                            case "STRING":
                                // STRING needs no limits, so it is created even when only the name
                                // and type are present.
                                attribute = new StringAttribute(name);
                                break;
                        }

                        if (attribute != null)
                        {
                            // A keyword that is missing or unknown, including the empty string
                            // used for file-wide definitions, files the attribute under
                            // ElementType.All.
                            switch (elementType)
                            {
                                case "BU_":
                                    file.Attributes[ElementType.Node].Add(attribute.Name, attribute);
                                    break;
                                case "BO_":
                                    file.Attributes[ElementType.Message].Add(attribute.Name, attribute);
                                    break;
                                case "SG_":
                                    file.Attributes[ElementType.Signal].Add(attribute.Name, attribute);
                                    break;
                                case "EV_":
                                    file.Attributes[ElementType.EnvironmentVariable].Add(attribute.Name, attribute);
                                    break;
                                default:
                                    file.Attributes[ElementType.All].Add(attribute.Name, attribute);
                                    break;
                            }
                        }
                    }
                    else
                    {
                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_Attribute));
                    }
                } while (ReadToken(reader, "BA_DEF_", out content));
            }

            if (foundList)
            {
                ReadAttributeDefaultValues(file, reader);
                ReadAttributeValues(file, reader);
            }

            return foundList;
        }

        /// <summary>
        /// Reads consecutive BA_DEF_DEF_ lines such as "GenMsgCycleTime" 100 and stores the value
        /// text in file.AttributeDefaults by name. Names with no type recorded by ReadAttributes
        /// are skipped silently. INT and FLOAT values must parse or an error is raised.
        /// </summary>
        private static bool ReadAttributeDefaultValues(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "BA_DEF_DEF_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                    content = content.TrimEnd(new[] { ';' });

                    IList<string> attributeDefaultValuesParts = Split(reader, content);

                    if (attributeDefaultValuesParts.Count >= 2)
                    {
                        string name = attributeDefaultValuesParts[0];
                        string value = attributeDefaultValuesParts[1];

                        string dataType;
                        if (s_attributeNameToDataType.TryGetValue(name, out dataType))
                        {
                            switch (dataType)
                            {
                                case "INT":
                                    int intParser;
                                    // The INT check uses the current culture, unlike
                                    // Parse<T>, which uses the invariant culture.
                                    if (int.TryParse(value, out intParser))
                                    {
                                        file.AttributeDefaults[name] = value;
                                    }
                                    else
                                    {
                                        reader.ThrowError(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Error_DefaultValueIsInvalidForType, name, value, dataType));
                                    }
                                    break;
                                case "FLOAT":
                                    float floatParser;
                                    // FLOAT uses the invariant culture and allows thousands
                                    // separators, so 1,000.5 passes. The original text is stored,
                                    // not the parsed float.
                                    if (float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out floatParser))
                                    {
                                        file.AttributeDefaults[name] = value;
                                    }
                                    else
                                    {
                                        reader.ThrowError(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Error_DefaultValueIsInvalidForType, name, value, dataType));
                                    }
                                    break;
                                default:
                                    // HEX, ENUM and STRING defaults are stored as written. An ENUM
                                    // default is not checked against the listed values.
                                    file.AttributeDefaults[name] = value;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_AttributeDefaultValue));
                    }
                } while (ReadToken(reader, "BA_DEF_DEF_", out content));
            }

            return foundList;
        }

        /// <summary>
        /// Reads consecutive BA_ lines. BA_DEF_ lines do not match, because the token must be
        /// followed by whitespace. The second part picks the target: "GenMsgCycleTime" BO_ 291 100
        /// sets message 291's value to 100. Values are stored as strings, and a later value for the
        /// same element and name replaces the earlier one.
        /// </summary>
        private static bool ReadAttributeValues(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "BA_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                    content = content.TrimEnd(new[] { ';' });

                    IList<string> commentParts = Split(reader, content);

                    if (commentParts.Count >= 2)
                    {
                        string name = commentParts[0];
                        string elementType = commentParts[1];

                        switch (elementType)
                        {
                            // Attribute values for nodes
                            case "BU_":
                                if (commentParts.Count >= 4)
                                {
                                    string nodeName = commentParts[2];
                                    string value = commentParts[3];

                                    Node node;
                                    if (file.Nodes.TryGetValue(nodeName, out node))
                                    {
                                        node.AttributeValues[name] = value;
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Node, nodeName, DbcFileResources.Name_AttributeValue));
                                    }
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_AttributeValue));
                                }
                                break;
                            // Attribute values for messages
                            case "BO_":
                                if (commentParts.Count >= 4)
                                {
                                    uint messageId = Parse<uint>(reader, commentParts[2], DbcFileResources.Name_CanId);
                                    string value = commentParts[3];

                                    Message message;
                                    if (file.Messages.TryGetValue(messageId, out message))
                                    {
                                        message.AttributeValues[name] = value;
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Message, messageId, DbcFileResources.Name_AttributeValue));
                                    }
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_AttributeValue));
                                }
                                break;
                            // Attribute values for signals
                            case "SG_":
                                // Signal values need five parts: name, SG_, message ID, signal
                                // name and value.
                                if (commentParts.Count >= 5)
                                {
                                    uint messageId = Parse<uint>(reader, commentParts[2], DbcFileResources.Name_CanId);
                                    string signalName = commentParts[3];
                                    string value = commentParts[4];

                                    Message message;
                                    if (file.Messages.TryGetValue(messageId, out message))
                                    {
                                        Signal signal;
                                        if (message.Signals.TryGetValue(signalName, out signal))
                                        {
                                            signal.AttributeValues[name] = value;
                                        }
                                        else
                                        {
                                            reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Signal, signalName, DbcFileResources.Name_AttributeValue));
                                        }
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Message, messageId, DbcFileResources.Name_AttributeValue));
                                    }
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_AttributeValue));
                                }
                                break;
                            // Attribute values for environment variables
                            case "EV_":
                                if (commentParts.Count >= 4)
                                {
                                    string environmentVariableName = commentParts[2];
                                    string value = commentParts[3];

                                    EnvironmentVariable environmentVariable;
                                    if (file.EnvironmentVariables.TryGetValue(environmentVariableName, out environmentVariable))
                                    {
                                        environmentVariable.AttributeValues[name] = value;
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_EnvironmentVariable, environmentVariableName, DbcFileResources.Name_AttributeValue));
                                    }
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_AttributeValue));
                                }
                                break;
                            // Any second part that is not one of the four keywords is taken as the
                            // value itself. "BusType" "CAN" therefore stores CAN on the file.
                            default:
                                // Attribute values for file (no context)
                                file.AttributeValues[name] = commentParts[1];
                                break;
                        }
                    }
                    else
                    {
                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_AttributeValue));
                    }
                } while (ReadToken(reader, "BA_", out content));
            }

            return foundList;
        }

        /// <summary>
        /// Reads consecutive VAL_ lines. The parts after the target are value/description pairs.
        /// For example, 291 Gear 0 "Neutral" 1 "First" gives 0 → Neutral and 1 → First on signal
        /// Gear of message 291.
        /// </summary>
        private static bool ReadValueDescriptions(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "VAL_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                    // Trim any trailing semicolumn
                    content = content.TrimEnd(new[] { ';' });

                    IList<string> valueDescriptionsParts = Split(reader, content);
                    if (valueDescriptionsParts.Count >= 2)
                    {
                        uint messageId = 0;
                        // Whether the first part parses as an unsigned number decides the form: if
                        // it does, it is a message ID followed by a signal name; if not, it is an
                        // environment variable name. This check uses the current culture, unlike
                        // Parse<T>.
                        if (uint.TryParse(valueDescriptionsParts[0], out messageId))
                        {
                            string signalName = valueDescriptionsParts[1];

                            Message message;
                            if (file.Messages.TryGetValue(messageId, out message))
                            {
                                Signal signal;
                                if (message.Signals.TryGetValue(signalName, out signal))
                                {
                                    IList<string> valueParts = valueDescriptionsParts.Skip(2).ToList();

                                    // An odd number of remaining parts means some value lacks its
                                    // description. The whole line is then skipped with a warning.
                                    if (valueParts.Count % 2 == 0)
                                    {
                                        for (int index = 0; index < valueParts.Count / 2; index++)
                                        {
                                            double value = Parse<double>(reader, valueParts[(index * 2) + 0], DbcFileResources.Name_Value);
                                            string description = valueParts[(index * 2) + 1];

                                            // A repeated value produces a warning and the first
                                            // description is kept.
                                            if (!signal.ValueDescriptions.ContainsKey(value))
                                            {
                                                signal.ValueDescriptions.Add(value, description);
                                            }
                                            else
                                            {
                                                reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundDuplicateXY, DbcFileResources.Name_ValueDescription, value));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_XYZNotNameValuePairs, DbcFileResources.Name_Signal, signalName, DbcFileResources.Name_ValueDescription));
                                    }
                                }
                                else
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Signal, signalName, DbcFileResources.Name_ValueDescription));
                                }
                            }
                            else
                            {
                                reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Message, messageId, DbcFileResources.Name_ValueDescription));
                            }
                        }
                        else
                        {
                            string environmentVariableName = valueDescriptionsParts[0];

                            EnvironmentVariable environmentVariable = null;
                            if (file.EnvironmentVariables.TryGetValue(environmentVariableName, out environmentVariable))
                            {
                                IList<string> valueParts = valueDescriptionsParts.Skip(1).ToList();

                                // There is no even-count check in this form. With an odd count the
                                // trailing unpaired part is ignored, so three parts give one pair.
                                for (int index = 0; index < valueParts.Count / 2; index++)
                                {
                                    double value = Parse<double>(reader, valueParts[(index * 2) + 0], DbcFileResources.Name_Value);
                                    string description = valueParts[(index * 2) + 1];

                                    if (!environmentVariable.ValueDescriptions.ContainsKey(value))
                                    {
                                        environmentVariable.ValueDescriptions.Add(value, description);
                                    }
                                    else
                                    {
                                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundDuplicateXY, DbcFileResources.Name_ValueDescription, value));
                                    }
                                }
                            }
                            else
                            {
                                reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_EnvironmentVariable, environmentVariableName, DbcFileResources.Name_ValueDescription));
                            }
                        }
                    }
                    else
                    {
                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_ValueDescription));
                    }

                } while (ReadToken(reader, "VAL_", out content));
            }

            return foundList;
        }

        /// <summary>
        /// SIG_GROUP_ 291 Group1 1 : Speed Gear; splits into 291, Group1, 1, :, Speed and Gear.
        /// Part 3 (the colon) is skipped and parts from 4 on are the member signal names, so at
        /// least one member is required.
        /// </summary>
        private static bool ReadSignalGroups(DbcFile file, LineCountingTextFileReader reader)
        {
            bool foundList = false;
            string content;

            bool foundSection = SkipUntilToken(reader, "SIG_GROUP_", out content);

            if (foundSection)
            {
                foundList = true;

                do
                {
                    content = content.TrimEnd(new[] { ';' });

                    IList<string> signalGroupParts = Split(reader, content);
                    
                    if (signalGroupParts.Count >= 5)
                    {
                        uint messageId = Parse<uint>(reader, signalGroupParts[0], DbcFileResources.Name_CanId);
                        string name = signalGroupParts[1];
                        uint repetitions = Parse<uint>(reader, signalGroupParts[2], DbcFileResources.Name_Repetitions);

                        Message message;
                        if (file.Messages.TryGetValue(messageId, out message))
                        {
                            // Names stay in the group even when the message has no signal by that
                            // name; each missing one only produces a warning.
                            IList<string> signals = signalGroupParts.Skip(4).ToList();

                            SignalGroup signalGroup = new SignalGroup(name) { Repetitions = repetitions };
                            signalGroup.Signals.AddRange(signals);
                            message.SignalGroups.Add(name, signalGroup);

                            foreach (string signalName in signals)
                            {
                                Signal signal;
                                if (!message.Signals.TryGetValue(signalName, out signal))
                                {
                                    reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Signal, signalName, DbcFileResources.Name_SignalGroup));
                                }

                            }
                        }
                        else
                        {
                            reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FailedToFindXYForZ, DbcFileResources.Name_Message, messageId, DbcFileResources.Name_SignalGroup));
                        }
                    }
                    else
                    {
                        reader.ReportWarning(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Warning_FoundXWithInsufficientParameters, DbcFileResources.Name_SignalGroup));
                    }
                } while (ReadToken(reader, "SIG_GROUP_", out content));
            }

            return foundList;
        }

        /// <summary>
        /// Reads exactly one line and accepts it only if it starts with the token. Used to continue
        /// a block of lines that share a keyword.
        /// </summary>
        private static bool ReadToken(LineCountingTextFileReader reader, string token, out string content)
        {
            return ReadToken(reader, token, false, out content);
        }

        /// <summary>
        /// Scans forward over any number of lines for the first one that starts with the token.
        /// Used to find where a section begins.
        /// </summary>
        private static bool SkipUntilToken(LineCountingTextFileReader reader, string token, out string content)
        {
            return ReadToken(reader, token, true, out content);
        }

        /// <summary>
        /// Returns true with content set to the rest of the matching line, trimmed, with any
        /// multi-line quoted text joined in. When no line matches, content stays null and
        /// LineNumber is put back. A missing optional section therefore costs a scan to the end of
        /// the file but does not move the reader.
        /// </summary>
        private static bool ReadToken(LineCountingTextFileReader reader, string token, bool allowSkipping, out string content)
        {
            bool foundToken = false;

            // Make a backup of the current position, we want to be able to restore
            // the stream to the original position if we end up not finding any tokens.
            int lineNumberBackup = reader.LineNumber;

            content = null;
            string line;

            while (reader.GetNextLine(out line))
            {
                // The whitespace check keeps a short token from matching a longer keyword.
                // BO_TX_BU_ 291 starts with BO_, but the next character is T, so it is not taken
                // as a BO_ line.
                if (line.StartsWith(token, StringComparison.Ordinal))
                {
                    // Either the whole thing was found, or the token was followed by a space.
                    if ((line.Length == token.Length) || (char.IsWhiteSpace(line[token.Length])))
                    {
                        foundToken = true;
                        content = line.Substring(token.Length).Trim();
                        break;
                    }
                }

                // Without skipping, only the first line read is examined, and a mismatch ends the
                // search at once.
                if (!allowSkipping)
                {
                    break;
                }
            }

            if (foundToken)
            {
                // A match whose quoted text never closes counts as not found once MatchUpQuotes
                // returns false.
                foundToken = MatchUpQuotes(reader, ref content);
            }

            // Revert the file read pointer, we did not find what we were looking for
            if (!foundToken)
            {
                reader.LineNumber = lineNumberBackup;
            }

            return foundToken;
        }

        /// <summary>
        /// Breaks source into parts at spaces and treats a double-quoted run as one part with its
        /// quotes removed. Only the space character separates parts, and runs of spaces create no
        /// empty parts. BO_ 291 "Engine data" gives BO_, 291 and Engine data, and "" gives one
        /// empty part.
        /// </summary>
        private static IList<string> Split(LineCountingTextFileReader reader, string source)
        {
            List<string> result = new List<string>();
            char[] sourceChars = source.ToCharArray();

            // tokenStart is the index of an open quote and wordStart the start of an unquoted
            // word; -1 means nothing of that kind is open.
            int tokenStart = -1;
            int wordStart = -1;

            for (int index = 0; index < sourceChars.Length; index++)
            {
                char current = sourceChars[index];

                if (current == ' ')
                {
                    // A space inside quotes does not split, so it stays part of the quoted text.
                    if ((tokenStart < 0) && (wordStart >= 0))
                    {
                        result.Add(new string(sourceChars, wordStart, index - wordStart).Trim());
                        wordStart = -1;
                    }
                }
                else if (current == '"')
                {
                    if (tokenStart < 0)
                    {
                        tokenStart = index;
                    }
                    else
                    {
                        // The part is the text between the two quotes, which may be empty.
                        result.Add(new string(sourceChars, tokenStart + 1, index - tokenStart - 1));
                        tokenStart = -1;
                    }
                }
                else if (index == (sourceChars.Length - 1))
                {
                    // The last character has to close whatever is still open, since no later space
                    // will. An open quote keeps its opening quote mark, so an unclosed "a b yields
                    // "a b along with a warning. An open word is taken whole. Otherwise the last
                    // character forms a part by itself.
                    int lastOffset;
                    if (tokenStart >= 0)
                    {
                        lastOffset = tokenStart;
                    }
                    else if (wordStart >= 0)
                    {
                        lastOffset = wordStart;
                    }
                    else
                    {
                        // When nothing has been added yet, the slice starts at 0 and Trim removes
                        // leading spaces, so " x" yields x.
                        lastOffset = result.Any() ? index : 0;
                    }

                    result.Add(new string(sourceChars, lastOffset, index - lastOffset + 1).Trim());
                }
                else
                {
                    // Any other character starts a word, unless a word or a quote is already open.
                    if ((tokenStart < 0) && (wordStart < 0))
                    {
                        wordStart = index;
                    }
                }

            }

            // An unclosed quote is only reported; the partial part is still in the result.
            if (tokenStart >= 0)
            {
                reader.ReportWarning("Found unclosed quote");
            }

            return result;
        }

        /// <summary>
        /// Escaped quotes (backslash then quote) become apostrophes, so they do not count as
        /// delimiters. While the count of quote characters is odd, the next line is appended
        /// directly, with no separator added by this method. BO_ 291 "First followed by line";
        /// becomes BO_ 291 "Firstline";.
        /// </summary>
        private static bool MatchUpQuotes(LineCountingTextFileReader reader, ref string content)
        {
            bool success = true;
            // The backup is taken after the token line was read. On failure, the reader is put
            // back just past that line before the error is raised; if ThrowError returns,
            // ReadToken then rewinds to before that line.
            int lineNumberBackup = reader.LineNumber;

            content = content.Replace("\\\"", "'");

            while (content.Count(c => c == '"') % 2 != 0)
            {
                string line;
                if (reader.GetNextLine(out line))
                {
                    line = line.Replace("\\\"", "'");
                    content += line;
                }
                else
                {
                    success = false;
                    break;
                }
            }

            if (!success)
            {
                reader.LineNumber = lineNumberBackup;
                reader.ThrowError(DbcFileResources.Error_FailedToFindMatchingQuotes);
            }

            return success;
        }

        /// <summary>
        /// Used only with Regex.Split in ReadSignals, where the captured digit runs and the text
        /// between them form the start-bit, length, byte-order and sign fields.
        /// </summary>
        private static Regex s_definitionRegEx = new Regex(@"(\d+)|(\d+)@(\d)([+,-])");
        /// <summary>
        /// Held per thread and replaced at the start of each Parse call, so attribute types
        /// defined by an earlier file are not visible to later parses.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, string> s_attributeNameToDataType = new Dictionary<string, string>();

        #region Parsing Helpers

        /// <summary>
        /// Converts source with Convert.ChangeType and the invariant culture, so 0.5 reads the same
        /// on every machine. Any failure, such as -1 for uint (overflow) or abc for double, goes to
        /// reader.ThrowError with the value, target type and field name and the exception attached.
        /// If ThrowError returns, default(T) is returned.
        /// </summary>
        private static T Parse<T>(LineCountingTextFileReader reader, string source, string token) where T : new()
        {
            T result = default(T);

            try
            {
                result = (T)Convert.ChangeType(source, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception exception)
            {
                reader.ThrowError(string.Format(CultureInfo.CurrentCulture, DbcFileResources.Error_XIsNotAValidYValueForZ, source, typeof(T).Name, token), exception);
            }

            return result;
        }
        #endregion
    }
}
