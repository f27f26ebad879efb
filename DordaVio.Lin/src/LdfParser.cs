/*
 * Reads a LIN description file into an LdfFile with one pass, top to bottom, through a single
 * line-counting reader. Parse calls one reader method per section in a fixed order. Each method
 * finds its section keyword with SkipUntilToken, gathers the brace-delimited body with ReadSection
 * and MatchUpBraces, and splits nested blocks out of that body with ReadSubSection. Every body
 * line is matched against a precompiled regular expression, and names are checked against what
 * earlier sections already stored in the LdfFile, so both the file's section order and the call
 * order matter. Any problem is reported by throwing LdfParseException with the offending line
 * number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DordaVio.Lin
{
    /// <summary>
    /// Parses a LIN database file.
    /// </summary>
    public static class LdfParser
    {
        /// <summary>
        /// Parse the given LDF file path.
        /// </summary>
        /// <param name="fileName">Path to the LDF file.</param>
        /// <returns>Parsed LIN database.</returns>
        public static LdfFile Parse(string fileName)
        {
            // Rejects a null, empty or nonexistent path before any reading starts, so the reader
            // below is only built for a file that existed when it was checked.
            ValidateFileName(fileName);

            // One reader is shared by every section method, and each method consumes lines from
            // where the previous one stopped. A required section that appears earlier in the file
            // than its turn in this chain is skipped over and then reported as missing; an
            // optional one in that position is ignored.
            var reader = new LineCountingTextFileReader(fileName);

            LdfFile file = null;

            // Each reader either returns true or throws. Optional sections return true even when
            // absent, and required ones throw when absent, so in practice every step runs. The &&
            // chain fixes the order, which matters because later sections look up the nodes,
            // signals, frames and encodings stored by earlier ones.
            if (ReadHeader(reader, out file)
                && ReadNodesSection(file, reader)
                && ReadNodeCompositionSection(file, reader)
                && ReadSignalsSection(file, reader)
                && ReadDiagnosticSignalsSection(file, reader)
                && ReadFramesSection(file, reader)
                && ReadSporadicFramesSection(file, reader)
                && ReadEventTriggeredFramesSection(file, reader)
                && ReadDiagnosticFramesSection(file, reader)
                && ReadNodeAttributesSection(file, reader)
                && ReadScheduleTablesSection(file, reader)
                && ReadSignalGroupsSection(file, reader)
                && ReadSignalEncodingTypesSection(file, reader))
            {
                // Signal_representation comes last because it binds encodings from
                // Signal_encoding_types to signals from both Signals and Diagnostic_signals. Its
                // return value is not used.
                ReadSignalRepresentationSection(file, reader);
            }

            // This is non-null whenever this line is reached, because ReadHeader either builds the
            // LdfFile or throws.
            return file;
        }

        private static void ValidateFileName(string fileName)
        {
            // An empty string is reported with ArgumentNullException as well, not with
            // ArgumentException.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            // Exceptions of the three caught types raised by the existence check are rewrapped as
            // LdfParseException with the invalid-name message, so callers see one exception type
            // for bad input paths.
            try
            {
                if (!System.IO.File.Exists(fileName))
                {
                    throw new LdfParseException(LdfResources.Error_InputFileNotFound);
                }
            }
            catch (ArgumentException)
            {
                throw new LdfParseException(LdfResources.Error_InputFileNameInvalid);
            }
            catch (System.IO.PathTooLongException)
            {
                throw new LdfParseException(LdfResources.Error_InputFileNameInvalid);
            }
            catch (NotSupportedException)
            {
                throw new LdfParseException(LdfResources.Error_InputFileNameInvalid);
            }
        }

        /// <summary>
        /// Finds the LIN_description_file line, skipping anything before it. It then requires the
        /// next three lines to be the protocol version, the language version and the speed, in that
        /// order, and an optional Channel_name line may follow. Returns true only when the LdfFile
        /// was built; in every other case an error has already been thrown.
        /// </summary>
        private static bool ReadHeader(LineCountingTextFileReader reader, out LdfFile file)
        {
            file = null;

            string line;

            if (SkipUntilToken(reader, Tokens.Header, out line))
            {
                // ReadLineAndMatch reads exactly the next line, so no other statement may sit
                // between the header and these entries. The quoted version may carry a prefix
                // ending in an underscore before the digits; for example "2.2" gives version 2.2.
                var regExMatch = ReadLineAndMatch(reader, Tokens.ProtocolVersion, s_linProtocolVersionRegEx, Requirement.Required);
                var protocolVersion = ValueParser.ParseVersion(reader.LineNumber, regExMatch.Groups["version"].Value);

                regExMatch = ReadLineAndMatch(reader, Tokens.LanguageVersion, s_linLanguageVersionRegEx, Requirement.Required);
                var languageVersion = ValueParser.ParseVersion(reader.LineNumber, regExMatch.Groups["version"].Value);

                // Speed is taken in kbps as written; for example, LIN_speed = 19.2 kbps; gives
                // 19.2.
                regExMatch = ReadLineAndMatch(reader, Tokens.Speed, s_linSpeedRegEx, Requirement.Required);
                var speed = ValueParser.ParseDouble(reader.LineNumber, regExMatch.Groups["speed"].Value);

                string channelPostfix = null;
                // This entry is optional. If the next line is not a Channel_name statement, the
                // reader is set back so that line is read again by the next section search. The
                // reader must still have a line, though, or FailedToFindX is thrown.
                regExMatch = ReadLineAndMatch(reader, Tokens.ChannelNamePostfix, s_channelNamePostfixRegEx, Requirement.Optional);
                if (regExMatch.Success)
                {
                    channelPostfix = regExMatch.Groups["postfix"].Value;
                }

                // channelPostfix stays null when there is no Channel_name line.
                file = new LdfFile(protocolVersion, languageVersion, speed, channelPostfix);
            }
            else
            {
                ThrowError(reader.LineNumber, LdfResources.Error_FailedToFindX, Tokens.Header);
            }

            return file != null;
        }

        /// <summary>
        /// Reads the required Nodes section. The first body line must be the Master statement,
        /// giving the time base and jitter in milliseconds, and all following lines together form
        /// the Slaves statement. The master and the slaves go into file.Nodes keyed by name,
        /// flagged as master or not.
        /// </summary>
        private static bool ReadNodesSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.Nodes, Requirement.Required, out lines);

            if (sectionFound)
            {
                // Fewer than two body lines means the Master or the Slaves statement is missing.
                if (lines.Count >= 2)
                {
                    // For example, Master: M1, 5 ms, 0.1 ms; gives master M1, a time base of 5 and
                    // a jitter of 0.1.
                    var regExMatch = s_masterRegEx.Match(lines[0].Text);

                    if (regExMatch.Success)
                    {
                        file.TimebaseMs = ValueParser.ParseDouble(lines[0].LineNumber, regExMatch.Groups["timebaseMs"].Value);
                        file.JitterMs = ValueParser.ParseDouble(lines[0].LineNumber, regExMatch.Groups["jitterMs"].Value);
                        var master = regExMatch.Groups["master"].Value;
                        // The master is added first, so a slave with the master's name is reported
                        // as a duplicate.
                        file.Nodes.Add(master, new LdfNode(master, true));

                        // The remaining lines are joined with no separator, so the slave list may
                        // wrap over several lines as long as each break falls where the regex
                        // allows adjacent text, such as after a comma. For example, "Slaves: S1,"
                        // and "S2;" become "Slaves: S1,S2;".
                        var slavesLine = string.Join("", lines.Skip(1).Select(l => l.Text));
                        regExMatch = s_slavesRegEx.Match(slavesLine);

                        if (regExMatch.Success)
                        {
                            // Names are split on commas and trimmed; the regex has already ensured
                            // that each piece is a word.
                            var slaves = regExMatch.Groups["slaves"].Value.Split(',').Select(s => s.Trim()).ToArray();

                            foreach (var slave in slaves)
                            {
                                if (!file.Nodes.ContainsKey(slave))
                                {
                                    file.Nodes.Add(slave, new LdfNode(slave, false));
                                }
                                else
                                {
                                    // Any slave error points at the first slave line, even when
                                    // the list spans several lines.
                                    ThrowError(lines[1].LineNumber, LdfResources.Error_DuplicateXY, "node", slave);
                                }
                            }
                        }
                        else
                        {
                            ThrowError(lines[1].LineNumber, LdfResources.Error_InvalidXValue, Tokens.Slaves);
                        }
                    }
                    else
                    {
                        ThrowError(lines[0].LineNumber, LdfResources.Error_InvalidXValue, Tokens.Master);
                    }
                }
                else
                {
                    ThrowError(reader.LineNumber, LdfResources.Error_InsufficientContentForXSection, Tokens.Nodes);
                }
            }

            return sectionFound;
        }

        /// <summary>
        /// Looks for an optional composite section. When the section is present, every body line
        /// ends in an error: a line matching the configuration pattern is reported as unsupported
        /// and any other line as invalid. Only an absent or empty section lets parsing continue,
        /// and in that case the method returns true.
        /// </summary>
        private static bool ReadNodeCompositionSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.NodeComposition, Requirement.Optional, out lines);

            if (sectionFound)
            {
                for (var n = 0; n < lines.Count; n++)
                {
                    var line = lines[n];

                    var regExMatch = s_configurationRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        ThrowError(reader.LineNumber, LdfResources.Error_XAreNotUnsupported, "composite nodes");
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "configuration");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the required Signals section, one statement per line. Each statement gives a name,
        /// a size in bits, an initial value that is either a single integer (scalar) or a brace
        /// list of bytes (array), the publishing node and optional subscriber nodes. Each signal is
        /// checked for a unique name and for a known publisher and subscribers before it is stored
        /// in file.Signals.
        /// </summary>
        private static bool ReadSignalsSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.Signals, Requirement.Required, out lines);

            if (sectionFound)
            {
                foreach (var line in lines)
                {
                    var regExMatch = s_signalRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        var name = regExMatch.Groups["name"].Value;

                        // The duplicate check comes before any value parsing, so a repeated name
                        // is reported even when the rest of its line would fail.
                        if (!file.Signals.ContainsKey(name))
                        {
                            var size = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["size"].Value);
                            var publishedBy = regExMatch.Groups["publishedBy"].Value;

                            // Publishers must already be in file.Nodes, which is why Nodes is read
                            // before Signals.
                            if (file.Nodes.ContainsKey(publishedBy))
                            {
                                // subscribedBy is null, not an empty array, when no subscribers
                                // are listed, and unknownSubscriber then stays null.
                                var subscribedBy = regExMatch.Groups["subscribedBy"].Success ? regExMatch.Groups["subscribedBy"].Value.Split(',').Select(s => s.Trim()).ToArray() : null;
                                // FirstOrDefault yields the first subscriber that is not among the
                                // nodes, or null when every subscriber is known.
                                var unknownSubscriber = subscribedBy != null ? subscribedBy.FirstOrDefault(s => !file.Nodes.ContainsKey(s)) : null;

                                if (string.IsNullOrEmpty(unknownSubscriber))
                                {
                                    LdfSignal signal;
                                    ulong initValue = 0;

                                    // The regex alternative that matched decides the signal type:
                                    // a captured scalarInitValue means scalar, and otherwise the
                                    // brace-list alternative matched.
                                    if (regExMatch.Groups["scalarInitValue"].Success)
                                    {
                                        // Scalar signals may be 1 to 16 bits wide.
                                        if (size <= 0 || size > 16)
                                        {
                                            ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "scalar signal size");
                                        }

                                        initValue = (ulong)ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["scalarInitValue"].Value);
                                    }
                                    else
                                    {
                                        // Array signals must be whole bytes from 8 to 64 bits, so
                                        // sizes of 8, 16 and so on up to 64 pass, while 12 or 72
                                        // are rejected.
                                        if (size <= 0 || size > 64 || size % 8 != 0)
                                        {
                                            ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "array signal size");
                                        }

                                        // Each byte is parsed on its own. The bytes are trimmed,
                                        // because the regex permits whitespace after values and
                                        // after each comma.
                                        var bytes = regExMatch.Groups["arrayInitValue"].Value.Split(',').Select(v => ValueParser.ParseByte(line.LineNumber, v.Trim())).ToArray();
                                        // Bytes are packed into the 64-bit value with the first
                                        // byte most significant. For example, {0x12, 0x34} gives
                                        // 0x12 after the first pass and 0x1234 after the second.
                                        foreach (var b in bytes)
                                        {
                                            initValue <<= 8;
                                            initValue |= b;
                                        }
                                    }

                                    signal = new LdfSignal(name, regExMatch.Groups["scalarInitValue"].Success ? LdfSignalType.Scalar : LdfSignalType.Array, size, initValue, publishedBy, subscribedBy);

                                    file.Signals.Add(name, signal);
                                }
                                else
                                {
                                    ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "subscriber", unknownSubscriber);
                                }
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "publisher", publishedBy);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_DuplicateXY, "signal", name);
                        }
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "signal");
                    }
                }
            }

            return sectionFound;
        }

        /// <summary>
        /// Reads the optional Diagnostic_signals section into file.DiagnosticSignals as scalar
        /// signals with no publisher or subscribers. Each line gives a name, a size and a single
        /// initial value, for example MasterReqB0: 8, 0;. Unlike in Signals, sizes are taken as
        /// given without a range check, and the duplicate check compares only against other
        /// diagnostic signals.
        /// </summary>
        private static bool ReadDiagnosticSignalsSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.DiagnosticSignals, Requirement.Optional, out lines);

            if (sectionFound)
            {
                foreach (var line in lines)
                {
                    var regExMatch = s_diagnosticSignalRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        var name = regExMatch.Groups["name"].Value;
                        var size = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["size"].Value);
                        var initValue = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["initValue"].Value);

                        if (!file.DiagnosticSignals.ContainsKey(name))
                        {
                            var signal = new LdfSignal(name, LdfSignalType.Scalar, size, (ulong)initValue, null, null);

                            file.DiagnosticSignals.Add(name, signal);
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_DuplicateXY, "diagnostic signal", name);
                        }
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "diagnostic signal");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the required Frames section. Each frame header gives a name, an identifier, the
        /// publishing node and an optional size in bytes, followed by a brace block of signal
        /// placements. The loop index n is passed to ReadSubSection by reference, so after a block
        /// is read the for loop resumes after its closing brace instead of re-reading the block's
        /// lines as frame headers.
        /// </summary>
        private static bool ReadFramesSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.Frames, Requirement.Required, out lines);

            if (sectionFound)
            {
                for (var n = 0; n < lines.Count; n++)
                {
                    var line = lines[n];
                    var regExMatch = s_frameRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        var name = regExMatch.Groups["name"].Value;

                        // Frame names must be unique within this section; the sporadic,
                        // event-triggered and diagnostic readers later check their own names
                        // against file.Frames as well.
                        if (!file.Frames.ContainsKey(name))
                        {
                            var id = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["id"].Value);

                            // Unconditional frame identifiers must lie in 0 to 59.
                            if (id >= s_minFrame && id <= s_maxFrame)
                            {
                                var publishedBy = regExMatch.Groups["publishedBy"].Value;

                                if (file.Nodes.ContainsKey(publishedBy))
                                {
                                    var size = regExMatch.Groups["size"].Success ? (int?)ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["size"].Value) : null;

                                    // Without an explicit size, the size follows from the
                                    // identifier range: 0-31 gives 2 bytes, 32-47 gives 4 and
                                    // 48-63 gives 8. For example, id 0x25 is 37, so the frame is 4
                                    // bytes long.
                                    if (!size.HasValue)
                                    {
                                        if (id < 32)
                                        {
                                            size = 2;
                                        }
                                        else if (id < 48)
                                        {
                                            size = 4;
                                        }
                                        else if (id < 64)
                                        {
                                            size = 8;
                                        }
                                        else
                                        {
                                            ThrowError(line.LineNumber, LdfResources.Error_FailedToDetermineFrameSizeFromId);
                                        }
                                    }

                                    List<ParsedLine> frameLines;
                                    // ReadSubSection returns false only when no opening brace
                                    // remains in the section; in that case nothing is stored, and
                                    // n is at the end so the loop stops.
                                    if (ReadSubSection(lines, ref n, out frameLines))
                                    {
                                        // size is non-null here, because every path that leaves it
                                        // null has thrown.
                                        var frame = new LdfFrame(name, id, publishedBy, size.Value);
                                        // Signals are placed and checked for overlap before the
                                        // frame is added, so a failing frame never appears in
                                        // file.Frames.
                                        ReadFrameContent(file, frame, frameLines);

                                        file.Frames.Add(frame.Name, frame);
                                    }
                                }
                                else
                                {
                                    ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "frame", publishedBy);
                                }

                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_InvalidFrameId);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_DuplicateXY, "frame", name);
                        }
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "frame");
                    }
                }
            }

            return sectionFound;
        }

        /// <summary>
        /// Fills frame.Signals with pairs of signal name and bit offset, read from lines of the
        /// form name, offset;. For example, Sig1, 8; places Sig1 at bit 8. Each signal must be
        /// declared in Signals, appear once per frame and be published by the same node as the
        /// frame. After all lines are read, the placements are checked against each other and
        /// against the frame size.
        /// </summary>
        private static void ReadFrameContent(LdfFile file, LdfFrame frame, List<ParsedLine> lines)
        {
            foreach (var line in lines)
            {
                var regExMatch = s_frameContentRegEx.Match(line.Text);

                if (regExMatch.Success)
                {
                    var name = regExMatch.Groups["name"].Value;

                    if (!frame.Signals.ContainsKey(name))
                    {
                        LdfSignal referencedSignal;
                        if (file.Signals.TryGetValue(name, out referencedSignal))
                        {
                            // Publisher names are compared as plain strings with ==, which is
                            // ordinal and case-sensitive.
                            if (referencedSignal.PublishedBy == frame.PublishedBy)
                            {
                                var offset = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["offset"].Value);

                                frame.Signals.Add(name, offset);
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_PublisherMismatchForSignalX, name);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "signal", name);
                        }
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_DuplicateWXInYZ, "signal", name, "frame", frame.Name);
                    }
                }
                else
                {
                    ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "frame content");
                }
            }

            CheckFrameSignalsDontOverlap(file.Signals, frame, lines);
        }

        /// <summary>
        /// Reads the optional Sporadic_frames section. Each line names a sporadic frame and the
        /// unconditional frames it may carry, for example SF1: Frm1, Frm2;. The name must not clash
        /// with an unconditional frame or another sporadic frame, and every listed frame must
        /// already be in file.Frames.
        /// </summary>
        private static bool ReadSporadicFramesSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.SporadicFrames, Requirement.Optional, out lines);

            if (sectionFound)
            {
                foreach (var line in lines)
                {
                    var regExMatch = s_sporadicFrameRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        var name = regExMatch.Groups["name"].Value;

                        if (!file.Frames.ContainsKey(name) && !file.SporadicFrames.ContainsKey(name))
                        {
                            var frames = regExMatch.Groups["frames"].Value.Split(',').Select(s => s.Trim()).ToArray();
                            var unknown = frames.FirstOrDefault(f => !file.Frames.ContainsKey(f));

                            if (string.IsNullOrEmpty(unknown))
                            {
                                file.SporadicFrames.Add(name, new LdfSporadicFrame(name, frames));
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "frame", unknown);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_DuplicateXY, "frame", name);
                        }
                    }
                    else
                    {
                        ThrowError(reader.LineNumber, LdfResources.Error_InvalidXValue, "sporadic frame");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the optional Event_triggered_frames section. Each line gives the frame name, a
        /// collision-resolving schedule table name, an identifier and the associated unconditional
        /// frames, for example ETF1: Coll1, 0x3A, Frm1, Frm2;. The name is checked against
        /// unconditional, sporadic and event-triggered frames, and the listed frames must exist in
        /// file.Frames. The collision resolver is stored as written; schedule tables are only read
        /// after this section.
        /// </summary>
        private static bool ReadEventTriggeredFramesSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.EventTriggeredFrames, Requirement.Optional, out lines);

            if (sectionFound)
            {
                foreach (var line in lines)
                {
                    var regExMatch = s_eventTriggeredFrameRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        var name = regExMatch.Groups["name"].Value;

                        if (!file.Frames.ContainsKey(name) && !file.SporadicFrames.ContainsKey(name) && !file.EventTriggeredFrames.ContainsKey(name))
                        {
                            var collisionResolver = regExMatch.Groups["collisionResolver"].Value;
                            var id = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["id"].Value);
                            var frames = regExMatch.Groups["frames"].Value.Split(',').Select(s => s.Trim()).ToArray();
                            var unknown = frames.FirstOrDefault(f => !file.Frames.ContainsKey(f));

                            if (string.IsNullOrEmpty(unknown))
                            {
                                file.EventTriggeredFrames.Add(name, new LdfEventTriggeredFrame(name, collisionResolver, id, frames));
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "frame", unknown);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_DuplicateXY, "frame", name);
                        }
                    }
                    else
                    {
                        ThrowError(reader.LineNumber, LdfResources.Error_InvalidXValue, "event-triggered frame");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the optional Diagnostic_frames section. Each header carries a name and an
        /// identifier in the range 60 to 61, and its brace block places diagnostic signals. The
        /// name must not clash with any kind of frame read so far.
        /// </summary>
        private static bool ReadDiagnosticFramesSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.DiagnosticFrames, Requirement.Optional, out lines);

            if (sectionFound)
            {
                for (var n = 0; n < lines.Count; n++)
                {
                    var line = lines[n];
                    var regExMatch = s_diagnosticFrameRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        var name = regExMatch.Groups["name"].Value;

                        if (!file.Frames.ContainsKey(name) && !file.SporadicFrames.ContainsKey(name) && !file.EventTriggeredFrames.ContainsKey(name) && !file.DiagnosticFrames.ContainsKey(name))
                        {
                            var id = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["id"].Value);

                            if (id >= s_minDiagnosticFrame && id <= s_maxDiagnosticFrame)
                            {
                                List<ParsedLine> frameLines;
                                if (ReadSubSection(lines, ref n, out frameLines))
                                {
                                    // Diagnostic frames get a null publisher and the fixed 8-byte
                                    // size, which the overlap check then uses.
                                    var frame = new LdfFrame(name, id, null, s_diagnosticFrameSize);
                                    ReadDiagnosticFrameContent(file, frame, frameLines);

                                    file.DiagnosticFrames.Add(name, frame);
                                }
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_InvalidFrameId);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_DuplicateXY, "frame", name);
                        }
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "diagnostic frame");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Applies the same placement rules as ReadFrameContent, with two differences. Signals come
        /// from file.DiagnosticSignals, and instead of a publisher match each signal's name must
        /// begin with the frame's name (ordinal, case-sensitive). For example, in frame MasterReq,
        /// MasterReqB0 is accepted and SlaveRespB0 is not.
        /// </summary>
        private static void ReadDiagnosticFrameContent(LdfFile file, LdfFrame frame, List<ParsedLine> lines)
        {
            foreach (var line in lines)
            {
                var regExMatch = s_diagnosticFrameContentRegEx.Match(line.Text);

                if (regExMatch.Success)
                {
                    var name = regExMatch.Groups["name"].Value;

                    if (!frame.Signals.ContainsKey(name))
                    {
                        LdfSignal referencedSignal;
                        if (file.DiagnosticSignals.TryGetValue(name, out referencedSignal))
                        {
                            if (referencedSignal.Name.StartsWith(frame.Name, StringComparison.Ordinal))
                            {
                                var offset = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["offset"].Value);

                                frame.Signals.Add(name, offset);
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_SignalXShouldNotBeInDiagnosticFrameY, name, frame.Name);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "diagnostic signal", name);
                        }
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_DuplicateWXInYZ, "diagnostic signal", name, "diagnostic frame", frame.Name);
                    }
                }
                else
                {
                    ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "diagnostic frame content");
                }
            }

            CheckFrameSignalsDontOverlap(file.DiagnosticSignals, frame, lines);
        }

        /// <summary>
        /// Walks the frame's placements in ascending offset order, keeping expectedOffset as the
        /// first bit after the previous signal. Each signal must start at or after that bit and end
        /// within SizeInBytes * 8 bits; gaps are allowed. Example for a 2-byte (16-bit) frame: A
        /// with 8 bits at offset 0 moves expectedOffset to 8. A signal B at offset 6 then overlaps,
        /// and B with 8 bits at offset 12 ends at bit 20 and exceeds the frame.
        /// </summary>
        private static void CheckFrameSignalsDontOverlap(Dictionary<string, LdfSignal> signals, LdfFrame frame, List<ParsedLine> lines)
        {
            var expectedOffset = 0;
            var frameSizeInBits = frame.SizeInBytes * 8;

            foreach (var entry in frame.Signals.OrderBy(s => s.Value))
            {
                // no overlap
                if (entry.Value >= expectedOffset)
                {
                    // This lookup finds every name, because the content readers only add names
                    // that are present in this same dictionary.
                    var signal = signals[entry.Key];

                    var signalEndOffset = entry.Value + signal.SizeInBits;

                    // exceeds frame size
                    if (signalEndOffset <= frameSizeInBits)
                    {
                        expectedOffset = signalEndOffset;
                    }
                    else
                    {
                        // lines[0] is only read inside the loop, which runs only when the frame
                        // has placements, so an empty block never reaches it. The reported line is
                        // the one before the first content line.
                        ThrowError(lines[0].LineNumber - 1, LdfResources.Error_SignalXExceedsFrameSize, entry.Key);
                    }
                }
                else
                {
                    ThrowError(lines[0].LineNumber - 1, LdfResources.Error_SignalXOverlapsWithPreviousSignal, entry.Key);
                }
            }
        }

        /// <summary>
        /// Reads the required Node_attributes section. Each block header names a node already
        /// declared in Nodes, and its brace block holds that node's attributes. An empty block is
        /// an error; otherwise ReadNodeAttributes fills the LdfNode in place.
        /// </summary>
        private static bool ReadNodeAttributesSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.NodeAttributes, Requirement.Required, out lines);

            if (sectionFound)
            {
                for (var n = 0; n < lines.Count; n++)
                {
                    var line = lines[n];
                    var regExMatch = s_nodeRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        var name = regExMatch.Groups["name"].Value;
                        LdfNode node;
                        if (file.Nodes.TryGetValue(name, out node))
                        {
                            List<ParsedLine> nodeLines;
                            if (ReadSubSection(lines, ref n, out nodeLines))
                            {
                                if (!nodeLines.Any())
                                {
                                    ThrowError(line.LineNumber, LdfResources.Error_ExpectedMoreContent);
                                }

                                ReadNodeAttributes(file, node, nodeLines);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "node", name);
                        }
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "node attribute");
                    }
                }
            }

            return sectionFound;
        }

        /// <summary>
        /// Matches a node's attribute lines in one fixed order. LIN_protocol and configured_NAD are
        /// required, initial_NAD is optional, and product_id is required from protocol 2.0 on. Only
        /// after a product_id are response_error, fault_state_signals, P2_min, ST_min,
        /// N_As_timeout, N_Cr_timeout, configurable_frames, response_tolerance, wakeup_time and
        /// poweron_time tried, each once and in that order. An optional attribute that does not
        /// match leaves the line for the next check, so an attribute written out of this order is
        /// not recognised and raises no error.
        /// </summary>
        private static void ReadNodeAttributes(LdfFile file, LdfNode node, List<ParsedLine> lines)
        {
            var n = 0;
            // lines is non-empty here, because ReadNodeAttributesSection rejects an empty block
            // first.
            var line = lines[n];

            var regExMatch = s_linProtocolRegEx.Match(line.Text);

            if (regExMatch.Success)
            {
                // For example, LIN_protocol = "2.1"; and the unquoted form 2.1 both give version
                // 2.1.
                node.LinProtocolVersion = ValueParser.ParseVersion(line.LineNumber, regExMatch.Groups["protocol"].Value);
                // Stepping past the last line is not an error for IncrementLine. It leaves line
                // unchanged, so the later checks run against the line already consumed; a required
                // check such as configured_NAD then fails on it.
                IncrementLine(lines, ref n, ref line);

                regExMatch = s_configuredNadRegEx.Match(line.Text);
                if (regExMatch.Success)
                {
                    node.ConfiguredNodeAddressForDiagnostic = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["address"].Value);
                    IncrementLine(lines, ref n, ref line);

                    regExMatch = s_initialNadRegEx.Match(line.Text);
                    if (regExMatch.Success)
                    {
                        node.InitialNodeAddressForDiagnostic = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["address"].Value);
                        IncrementLine(lines, ref n, ref line);
                    }

                    regExMatch = s_productIdRegEx.Match(line.Text);
                    if (regExMatch.Success)
                    {
                        node.SupplierId = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["supplierId"].Value);
                        node.FunctionId = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["functionId"].Value);
                        if (regExMatch.Groups["variant"].Success)
                        {
                            node.Variant = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["variant"].Value);
                        }
                        else if (node.LinProtocolVersion < s_v21)
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "product_id");
                        }
                        IncrementLine(lines, ref n, ref line);

                        regExMatch = s_responseErrorRegEx.Match(line.Text);
                        if (regExMatch.Success)
                        {
                            node.ResponseErrorSignal = regExMatch.Groups["name"].Value;
                            LdfSignal signal = null;
                            // The regex requires a non-empty name, so in practice the signal must
                            // exist in file.Signals and be exactly 1 bit wide before the line
                            // advances.
                            if (string.IsNullOrEmpty(node.ResponseErrorSignal) || file.Signals.TryGetValue(node.ResponseErrorSignal, out signal))
                            {
                                if (signal == null || signal.SizeInBits == 1)
                                {
                                    IncrementLine(lines, ref n, ref line);
                                }
                                else
                                {
                                    ThrowError(line.LineNumber, LdfResources.Error_ErrorResponseSignalsMustBe1Bit);
                                }
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "signal", node.ResponseErrorSignal);
                            }
                        }

                        regExMatch = s_faultStateSignalsRegEx.Match(line.Text);
                        if (regExMatch.Success)
                        {
                            // Every listed signal must already be in file.Signals; the list is
                            // stored only if all of its signals are known.
                            var signals = regExMatch.Groups["signals"].Value.Split(',').Select(s => s.Trim()).ToArray();
                            var unknownSignal = signals.FirstOrDefault(s => !file.Signals.ContainsKey(s));
                            if (string.IsNullOrEmpty(unknownSignal))
                            {
                                node.FaultStateSignals = signals;
                                IncrementLine(lines, ref n, ref line);
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "signal", unknownSignal);
                            }
                        }

                        regExMatch = s_p2MinRegEx.Match(line.Text);
                        if (regExMatch.Success)
                        {
                            // Times are kept in milliseconds as written; for example, P2_min = 50
                            // ms; gives 50.
                            node.P2MinMs = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["time"].Value);
                            IncrementLine(lines, ref n, ref line);
                        }

                        regExMatch = s_stMinRegEx.Match(line.Text);
                        if (regExMatch.Success)
                        {
                            node.StMinMs = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["time"].Value);
                            IncrementLine(lines, ref n, ref line);
                        }

                        regExMatch = s_nAsTimeoutRegEx.Match(line.Text);
                        if (regExMatch.Success)
                        {
                            node.NAsTimeoutMs = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["time"].Value);
                            IncrementLine(lines, ref n, ref line);
                        }

                        regExMatch = s_nCrTimeoutRegEx.Match(line.Text);
                        if (regExMatch.Success)
                        {
                            node.NCrTimeoutMs = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["time"].Value);
                            IncrementLine(lines, ref n, ref line);
                        }

                        regExMatch = s_configurableFramesRegEx.Match(line.Text);
                        if (regExMatch.Success)
                        {
                            List<ParsedLine> subSectionLines;
                            // The block's lines are consumed here, and n is moved past its closing
                            // line for the checks that follow.
                            if (ReadSubSection(lines, ref n, out subSectionLines))
                            {
                                ReadConfigurableFrames(node, subSectionLines);
                                n++;
                            }
                        }

                        // From here TryIncrementLine is used instead of IncrementLine.
                        // hasMoreContentToParse stops the remaining checks once the block's last
                        // line has been consumed, so none of them is matched against a stale line.
                        var hasMoreContentToParse = n < lines.Count;
                        if (hasMoreContentToParse)
                        {
                            // n may now be past the configurable_frames block, so line is reloaded
                            // from n rather than reused.
                            line = lines[n];

                            regExMatch = s_responseToleranceRegEx.Match(line.Text);
                            if (regExMatch.Success)
                            {
                                // The percentage is stored as the number before %, so 40 % gives
                                // 40.
                                node.ResponseTolerancePerc = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["value"].Value);
                                hasMoreContentToParse = TryIncrementLine(lines, ref n, ref line);
                            }

                            if (hasMoreContentToParse)
                            {
                                regExMatch = s_wakeupTimeRegEx.Match(line.Text);
                                if (regExMatch.Success)
                                {
                                    node.WakeupTimeMs = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["time"].Value);
                                    hasMoreContentToParse = TryIncrementLine(lines, ref n, ref line);
                                }
                            }

                            if (hasMoreContentToParse)
                            {
                                regExMatch = s_powerOnTimeRegEx.Match(line.Text);
                                if (regExMatch.Success)
                                {
                                    node.PowerOnTimeMs = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["time"].Value);
                                    hasMoreContentToParse = TryIncrementLine(lines, ref n, ref line);
                                }
                            }
                        }
                    }
                    else if (node.LinProtocolVersion >= s_v20)
                    {
                        // This point is reached when the line after the NAD entries is not a
                        // product_id. That is an error only from protocol 2.0 on; for earlier
                        // versions the rest of the block is left unread.
                        ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "product_id");
                    }
                }
                else
                {
                    ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "configured_NAD");
                }
            }
            else
            {
                ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "LIN_protocol");
            }
        }

        /// <summary>
        /// Fills node.Frames from the configurable_frames block. For protocol exactly 2.0 each line
        /// has the form name = id; and the identifier is stored. For any other version each line is
        /// just name; and is stored with a null identifier. A frame listed twice for the same node
        /// is an error, and the names are not looked up in file.Frames.
        /// </summary>
        private static void ReadConfigurableFrames(LdfNode node, List<ParsedLine> lines)
        {
            var regex = node.LinProtocolVersion == s_v20 ? s_configurableFrame20RegEx : s_configurableFrame21OnwardsRegEx;

            foreach (var line in lines)
            {
                var regExMatch = regex.Match(line.Text);

                if (regExMatch.Success)
                {
                    var name = regExMatch.Groups["name"].Value;
                    var id = node.LinProtocolVersion == s_v20 ? (int?)ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["id"].Value) : null;

                    if (!node.Frames.ContainsKey(name))
                    {
                        node.Frames.Add(name, id);
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_DuplicateWXInYZ, "frame", name, "node", node.Name);
                    }
                }
                else
                {
                    ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "frame");
                }
            }
        }

        /// <summary>
        /// Reads the required Schedule_tables section into file.ScheduleTables. Each table header
        /// must end with its opening brace on the same line, for example Table1 {, and the lines in
        /// its block become entries in file order. Table names must be unique.
        /// </summary>
        private static bool ReadScheduleTablesSection(LdfFile file, LineCountingTextFileReader reader)
        {
            List<ParsedLine> lines;
            var sectionFound = ReadSection(reader, Tokens.ScheduleTables, Requirement.Required, out lines);

            if (sectionFound)
            {
                for (var n = 0; n < lines.Count; n++)
                {
                    var line = lines[n];
                    var regExMatch = s_tableRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        var name = regExMatch.Groups["name"].Value;

                        if (!file.ScheduleTables.ContainsKey(name))
                        {
                            List<ParsedLine> scheduleLines;
                            if (ReadSubSection(lines, ref n, out scheduleLines))
                            {
                                var scheduleTable = new LdfScheduleTable(name);
                                ReadScheduleTableEntries(scheduleTable, scheduleLines);

                                // A table is added only after all of its entries have parsed.
                                file.ScheduleTables.Add(name, scheduleTable);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_DuplicateXY, "schedule table", name);
                        }
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "schedule table name");
                    }
                }
            }

            return sectionFound;
        }

        /// <summary>
        /// Turns each line into an entry holding command text and a delay. Everything before the
        /// last " delay N ms;" is taken as the command and trimmed, so Frm1 delay 10 ms; gives
        /// command Frm1 and delay 10. The command text is not checked against known frames.
        /// </summary>
        private static void ReadScheduleTableEntries(LdfScheduleTable table, List<ParsedLine> lines)
        {
            foreach (var line in lines)
            {
                var regExMatch = s_commandRegEx.Match(line.Text);

                if (regExMatch.Success)
                {
                    var command = regExMatch.Groups["command"].Value.Trim();
                    var delay = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["delay"].Value);

                    table.Entries.Add(new LdfScheduleTableEntry(command, delay));
                }
                else
                {
                    ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "schedule table command");
                }
            }
        }

        /// <summary>
        /// Locates an optional Signal_groups section and consumes its braces so that the reader
        /// moves past it. Its body lines are collected but not turned into model data. Always
        /// returns true.
        /// </summary>
        private static bool ReadSignalGroupsSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            ReadSection(reader, Tokens.SignalGroups, Requirement.Optional, out lines);

            return true;
        }

        /// <summary>
        /// Reads the optional Signal_encoding_types section into file.Encodings. Each encoding
        /// header must carry its opening brace on the same line, and the lines in its block become
        /// the encoding's values. Encoding names must be unique.
        /// </summary>
        private static bool ReadSignalEncodingTypesSection(LdfFile file, LineCountingTextFileReader reader)
        {
            var lines = new List<ParsedLine>();
            var sectionFound = ReadSection(reader, Tokens.SignalEncodingTypes, Requirement.Optional, out lines);

            if (sectionFound)
            {
                for (var n = 0; n < lines.Count; n++)
                {
                    var line = lines[n];
                    var regExMatch = s_encodingRegEx.Match(line.Text);

                    if (regExMatch.Success)
                    {
                        var name = regExMatch.Groups["name"].Value;

                        if (!file.Encodings.ContainsKey(name))
                        {
                            List<ParsedLine> valueLines;
                            if (ReadSubSection(lines, ref n, out valueLines))
                            {
                                var encoding = new LdfSignalEncoding(name);
                                ReadSignalEncodingValues(encoding, valueLines);

                                file.Encodings.Add(name, encoding);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_DuplicateXY, "signal encoding", name);
                        }
                    }
                    else
                    {
                        ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "signal encoding");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Classifies each line by trying logical_value, physical_value, bcd_value and ascii_value
        /// in that order, and appends the matching kind of value; a line matching none of them is
        /// an error. For example, logical_value, 0, "off"; gives value 0 with text off, and
        /// physical_value, 0, 250, 0.5, -40, "degC"; gives raw range 0 to 250, gain 0.5 and offset
        /// -40.
        /// </summary>
        private static void ReadSignalEncodingValues(LdfSignalEncoding encoding, List<ParsedLine> lines)
        {
            foreach (var line in lines)
            {
                var regExMatch = s_logicalValueRegEx.Match(line.Text);

                if (regExMatch.Success)
                {
                    var value = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["value"].Value);
                    // info is null when the quoted text is omitted.
                    var info = regExMatch.Groups["info"].Success ? regExMatch.Groups["info"].Value : null;

                    encoding.Values.Add(new LdfLogicalSignalEncodingValue(value, info));
                }
                else
                {
                    regExMatch = s_physicalValueRegEx.Match(line.Text);
                    if (regExMatch.Success)
                    {
                        var min = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["min"].Value);
                        var max = ValueParser.ParseInt(line.LineNumber, regExMatch.Groups["max"].Value);
                        var gain = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["gain"].Value);
                        var offset = ValueParser.ParseDouble(line.LineNumber, regExMatch.Groups["offset"].Value);
                        var info = regExMatch.Groups["info"].Success ? regExMatch.Groups["info"].Value : null;

                        encoding.Values.Add(new LdfPhysicalSignalEncodingValue(min, max, gain, offset, info));
                    }
                    else
                    {
                        regExMatch = s_bcdValueRegEx.Match(line.Text);
                        if (regExMatch.Success)
                        {
                            encoding.Values.Add(new LdfBinaryCodedDecimalSignalEncodingValue());
                        }
                        else
                        {
                            regExMatch = s_asciiValueRegEx.Match(line.Text);
                            if (regExMatch.Success)
                            {
                                encoding.Values.Add(new LdfAsciiSignalEncodingValue());
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_UnknownX, "signal encoding value type");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the optional Signal_representation section, which binds an encoding to signals
        /// with statements such as Enc1: Sig1, Sig2;. Each named signal may come from Signals or
        /// Diagnostic_signals; it gets the encoding's name and is added to that encoding's signal
        /// list. Unknown names and an unterminated statement are errors, and the method always
        /// returns true when it returns.
        /// </summary>
        private static bool ReadSignalRepresentationSection(LdfFile file, LineCountingTextFileReader reader)
        {
            List<ParsedLine> lines;
            var sectionFound = ReadSection(reader, Tokens.SignalRepresentation, Requirement.Optional, out lines);

            if (sectionFound)
            {
                // May be spanning lines so have to combine lines making up the section
                // until we get to the end-of-line marker.
                string combinedLines = null;

                foreach (var line in lines)
                {
                    // Lines are joined with no separator until the text ends in ';'. A statement
                    // broken after a comma, such as "Enc1: Sig1," followed by "Sig2;", is
                    // therefore read as "Enc1: Sig1,Sig2;". Because combinedLines starts as null,
                    // += yields just the first line's text.
                    combinedLines += line.Text;
                    if (combinedLines.EndsWith(";", StringComparison.Ordinal))
                    {
                        // The whole joined statement must match; for example, Enc1: Sig1, Sig2;
                        // gives encoding Enc1 and signals Sig1 and Sig2.
                        var regexMatch = s_representationEncodingRegEx.Match(combinedLines);
                        if (regexMatch.Success)
                        {
                            var encodingName = regexMatch.Groups["encoding"].Value;
                            var signals = regexMatch.Groups["signals"].Value.Split(',').Select(s => s.Trim()).ToArray();

                            LdfSignalEncoding encoding;
                            if (file.Encodings.TryGetValue(encodingName, out encoding))
                            {
                                foreach (var signalName in signals)
                                {
                                    LdfSignal signal;
                                    if (file.Signals.TryGetValue(signalName, out signal) || file.DiagnosticSignals.TryGetValue(signalName, out signal))
                                    {
                                        encoding.Signals.Add(signalName);
                                        // A signal listed under two encodings keeps the name of
                                        // the later one, and it appears in both encodings' signal
                                        // lists.
                                        signal.Encoding = encodingName;
                                    }
                                    else
                                    {
                                        // Error line numbers refer to the line that completed the
                                        // statement, which for a wrapped statement is its last
                                        // line.
                                        ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "signal", signalName);
                                    }
                                }
                            }
                            else
                            {
                                ThrowError(line.LineNumber, LdfResources.Error_UnknownXY, "signal encoding", encodingName);
                            }
                        }
                        else
                        {
                            ThrowError(line.LineNumber, LdfResources.Error_InvalidXValue, "signal representation");
                        }

                        // Resetting to null starts the next statement and marks that nothing is
                        // pending.
                        combinedLines = null;
                    }
                }

                // Text left over after the last line means a statement never reached its ';'. The
                // error points at the section's first body line.
                if (combinedLines != null)
                {
                    ThrowError(lines[0].LineNumber, LdfResources.Error_EndOfLineNotFound);
                }
            }

            return true;
        }

        /// <summary>
        /// Reads exactly one line and matches it against regEx. A mismatch on a required item
        /// throws with the item's name, while a mismatch on an optional item sets the reader's line
        /// number back to its value before the read. Running out of lines throws whatever the
        /// requirement, so callers always receive a non-null Match and test its Success.
        /// </summary>
        private static Match ReadLineAndMatch(LineCountingTextFileReader reader, string name, Regex regEx, Requirement requirement)
        {
            Match regExMatch = null;
            var linePos = reader.LineNumber;

            string line;
            if (reader.TryGetNextLine(out line))
            {
                regExMatch = regEx.Match(line);

                if (!regExMatch.Success)
                {
                    if (requirement == Requirement.Optional)
                    {
                        // Put back the read lines as they were ok.
                        reader.LineNumber = linePos;
                    }
                    else
                    {
                        ThrowError(reader.LineNumber, LdfResources.Error_InvalidXValue, name);
                    }
                }
            }
            else
            {
                ThrowError(reader.LineNumber, LdfResources.Error_FailedToFindX, name);
            }

            return regExMatch;
        }

        /// <summary>
        /// Finds sectionName anywhere from the reader's current position and collects the section's
        /// lines up to the brace that balances its opening one. The first collected line must be
        /// exactly { and the last exactly }; both are removed, leaving only the body. Returns true
        /// when the section was found and false for a missing optional section; every other failure
        /// throws.
        /// </summary>
        private static bool ReadSection(LineCountingTextFileReader reader, string sectionName, Requirement requirement, out List<ParsedLine> lines)
        {
            var ok = false;
            lines = new List<ParsedLine>();

            string line;
            // line receives whatever followed the keyword on its line, trimmed. Nodes { gives {,
            // while a bare Nodes gives an empty string, and the brace must then come on a later
            // line.
            if (SkipUntilToken(reader, sectionName, out line))
            {
                var beginAt = reader.LineNumber;

                // If there was more than the title on the line then give it to the client
                // to do whatever to fix the file.
                if (!string.IsNullOrEmpty(line))
                {
                    // The text after the keyword, usually just {, becomes the first collected line
                    // and carries the keyword's line number.
                    lines.Add(new ParsedLine(reader.LineNumber, line));
                }

                // MatchUpBraces always reads at least one more line when line is empty, so lines
                // is never empty when the checks below call First and Last.
                if (MatchUpBraces(reader, ref line, lines))
                {
                    // Because the texts are trimmed, whitespace around the braces is accepted, but
                    // a brace that shares a line with other content fails this check. For example,
                    // Signals; yields ";" as the only line and raises the not-within-braces error.
                    if (lines.First().Text == "{" && lines.Last().Text == "}")
                    {
                        lines.Remove(lines.First());
                        lines.Remove(lines.Last());

                        ok = true;
                    }
                    else
                    {
                        ThrowError(beginAt, LdfResources.Error_SectionContentNotWithinBraces, sectionName);
                    }
                }
                else
                {
                    ThrowError(beginAt, LdfResources.Error_MismatchedBraces);
                }
            }
            else
            {
                if (requirement != Requirement.Optional)
                {
                    ThrowError(reader.LineNumber, LdfResources.Error_FailedToFindXSection, sectionName);
                }
            }

            return ok;
        }

        /// <summary>
        /// Extracts one nested brace block from a section that has already been read, starting at
        /// index n. It first moves n forward to the first line containing {; only the header line
        /// at n and empty lines may lack one. It then adds lines until the opening and closing
        /// brace counts in the joined text are equal. On return n points at the closing-brace line,
        /// so the caller's loop increment moves past the block. Returns false only when no { is
        /// found before the section ends.
        /// </summary>
        private static bool ReadSubSection(List<ParsedLine> sectionLines, ref int n, out List<ParsedLine> subSectionLines)
        {
            subSectionLines = new List<ParsedLine>();

            var ok = true;
            var firstLine = true;

            string line;
            while (n < sectionLines.Count)
            {
                var index = sectionLines[n].Text.IndexOf('{');
                if (index != -1)
                {
                    // Only the text from the brace onward is kept, so the header text, which the
                    // caller has already matched, stays with the caller.
                    subSectionLines.Add(new ParsedLine(sectionLines[n].LineNumber, sectionLines[n].Text.Substring(index)));
                    break;
                }
                else if (!firstLine && !string.IsNullOrEmpty(sectionLines[n].Text))
                {
                    ThrowError(sectionLines[n].LineNumber, LdfResources.Error_UnexpectedStringSearchingForOpeningBrace);
                }

                firstLine = false;
                n++;
            }

            if (!subSectionLines.Any())
            {
                // Assume this is the end of a parent section.
                return false;
            }

            line = subSectionLines.First().Text;
            // Braces are counted over the joined text, so nested blocks such as
            // configurable_frames inside a node's block are included whole.
            while (line.Count(c => c == '{') != line.Count(c => c == '}'))
            {
                n++;

                if (n < sectionLines.Count)
                {
                    // Empty lines are skipped rather than added, so they never become body lines.
                    if (!string.IsNullOrEmpty(sectionLines[n].Text))
                    {
                        subSectionLines.Add(sectionLines[n]);
                        line += sectionLines[n].Text;
                    }
                }
                else
                {
                    ok = false;
                    break;
                }
            }

            // We've got to the end of the braces matching so use the remaining content of the lines if there is any.
            if (ok)
            {
                // The first entry is a new ParsedLine that starts at its '{', so cutting it before
                // that brace empties it and it is removed.
                var firstLineText = subSectionLines.First();
                firstLineText.Text = firstLineText.Text.Substring(0, firstLineText.Text.IndexOf('{'));
                if (string.IsNullOrEmpty(firstLineText.Text.Trim()))
                {
                    subSectionLines.RemoveAt(0);
                }

                // The last entry is cut at its last '}' and dropped if nothing is left. When it
                // came from the section list it is the same object, so the shortened text also
                // shows there; the callers advance past that index and do not match it again.
                var lastLineText = subSectionLines.Last();
                lastLineText.Text = lastLineText.Text.Substring(0, lastLineText.Text.LastIndexOf('}'));
                if (string.IsNullOrEmpty(lastLineText.Text))
                {
                    subSectionLines.RemoveAt(subSectionLines.Count - 1);
                }
            }
            else
            {
                ThrowError(sectionLines.First().LineNumber, LdfResources.Error_MismatchedBraces);
            }

            return ok;
        }

        /// <summary>
        /// Advances n and line like TryIncrementLine, but throws ExpectedMoreContent once n has
        /// gone beyond lines.Count. Stepping off the last line is not an error: with three lines
        /// and n = 2, the call sets n to 3 and leaves line unchanged. A further call sets n to 4
        /// and throws.
        /// </summary>
        private static void IncrementLine(List<ParsedLine> lines, ref int n, ref ParsedLine line)
        {
            if (!TryIncrementLine(lines, ref n, ref line))
            {
                if (n > lines.Count)
                {
                    ThrowError(lines.Last().LineNumber + 1, LdfResources.Error_ExpectedMoreContent);
                }
            }
        }

        /// <summary>
        /// Increments n unconditionally and loads lines[n] into line only when n is still in range;
        /// the result says whether it did.
        /// </summary>
        private static bool TryIncrementLine(List<ParsedLine> lines, ref int n, ref ParsedLine line)
        {
            var ok = false;
            n++;
            if (n < lines.Count)
            {
                ok = true;
                line = lines[n];
            }

            return ok;
        }

        /// <summary>
        /// Calls ReadToken with skipping allowed, so any number of lines before the keyword are
        /// passed over.
        /// </summary>
        private static bool SkipUntilToken(LineCountingTextFileReader reader, string token, out string content)
        {
            return ReadToken(reader, token, true, out content);
        }

        /// <summary>
        /// Reads lines until one starts with token (ordinal, case-sensitive) where the token is not
        /// just the start of a longer word; on success, content is the rest of that line, trimmed.
        /// Without skipping, only the next line is tried. If nothing is found, the reader's line
        /// number is set back, so a search for a missing optional section scans to the end and then
        /// leaves the position as it was.
        /// </summary>
        private static bool ReadToken(LineCountingTextFileReader reader, string token, bool allowSkipping, out string content)
        {
            var tokenFound = false;
            var linePos = reader.LineNumber;
            content = null;

            string line;
            while (reader.TryGetNextLine(out line))
            {
                if (line.StartsWith(token, StringComparison.Ordinal))
                {
                    // The token must end the line or be followed by whitespace, ';' or '{'. Nodes
                    // { and Nodes{ therefore match the token Nodes, while Nodes_extra does not.
                    if (line.Length == token.Length
                        || char.IsWhiteSpace(line[token.Length])
                        || line[token.Length] == ';'
                        || line[token.Length] == '{')
                    {
                        tokenFound = true;
                        content = line.Substring(token.Length).Trim();
                        break;
                    }
                }

                if (!allowSkipping)
                {
                    break;
                }
            }

            if (!tokenFound)
            {
                // Put back the read lines as they were ok.
                reader.LineNumber = linePos;
            }

            return tokenFound;
        }

        /// <summary>
        /// Appends reader lines to lines and to content until content is non-empty and holds as
        /// many '}' as '{'. content arrives holding the text after the section keyword, so Nodes {
        /// starts with one unmatched brace. Reaching the end of the file first throws
        /// MismatchedBraces at the line where the search started, so callers never receive a false
        /// result.
        /// </summary>
        private static bool MatchUpBraces(LineCountingTextFileReader reader, ref string content, List<ParsedLine> lines)
        {
            var matched = true;
            var linePos = reader.LineNumber;

            while (string.IsNullOrEmpty(content) || content.Count(c => c == '{') != content.Count(c => c == '}'))
            {
                string line;
                if (reader.TryGetNextLine(out line))
                {
                    lines.Add(new ParsedLine(reader.LineNumber, line));
                    content += line;
                }
                else
                {
                    matched = false;
                    break;
                }
            }

            if (!matched)
            {
                ThrowError(linePos, LdfResources.Error_MismatchedBraces);
            }

            return matched;
        }

        /// <summary>
        /// Pairs a line's text with its line number in the file, for error reporting. Text is
        /// trimmed on construction and stays writable; ReadSubSection cuts it down to the part
        /// between the braces.
        /// </summary>
        [DebuggerDisplay("{LineNumber}: {Text}")]
        private class ParsedLine
        {
            public readonly int LineNumber;

            public string Text;

            public ParsedLine(int lineNumber, string text)
            {
                LineNumber = lineNumber;
                Text = text.Trim();
            }
        }

        /// <summary>
        /// Throw a LDF format error.
        /// </summary>
        /// <param name="lineNumber">Line number at which the error was found.</param>
        /// <param name="error">Description of the error.</param>
        /// <param name="innerException">Exception thrown if applicable or null.</param>
        public static void ThrowError(int lineNumber, string error, Exception innerException = null)
        {
            // Callers rely on this never returning, so code after a ThrowError call in the same
            // branch is never reached. A call with only a line number and a message binds to this
            // overload in its normal form, so such messages are used as given, without
            // string.Format.
            throw new LdfParseException(error, lineNumber, innerException);
        }

        /// <summary>
        /// Throw a LDF format error.
        /// </summary>
        /// <param name="lineNumber">Line number at which the error was found.</param>
        /// <param name="format">Format string for the description of the error.</param>
        /// <param name="args">Arguments to the format string.</param>
        public static void ThrowError(int lineNumber, string format, params object[] args)
        {
            // Format arguments are inserted using the current culture; for example,
            // Error_DuplicateXY is filled with "signal" and the signal's name.
            throw new LdfParseException(string.Format(CultureInfo.CurrentCulture, format, args), lineNumber);
        }

        #region Data Type Constraints

        /// <summary>
        /// Unconditional frames use identifiers 0 to 59 and diagnostic frames 60 to 61, and
        /// diagnostic frames always have 8 data bytes.
        /// </summary>
        private const int s_minFrame = 0;
        private const int s_maxFrame = 59;
        private const int s_minDiagnosticFrame = 60;
        private const int s_maxDiagnosticFrame = 61;
        private const int s_diagnosticFrameSize = 8;

        /// <summary>
        /// The version and float patterns accept an optional integer part and dot before the
        /// digits, such as 2, 2.1 or .5, with no sign or exponent.
        /// </summary>
        private const string s_versionValue = @"(?:\d*\.)?\d+";
        private const string s_floatValue = @"(?:\d*\.)?\d+";
        /// <summary>
        /// This signed form is used for the physical gain and offset, such as -40 or +0.5.
        /// </summary>
        private const string s_signedFloatValue = @"[+-]?(?:\d*\.)?\d+";
        /// <summary>
        /// Integers are either hexadecimal with a lowercase 0x prefix or plain decimal. The two
        /// alternatives are not grouped here, so every use wraps this text in its own group.
        /// </summary>
        private const string s_integerValue = @"(?:0x(?:[\da-fA-F]+))|(?:\d+)";
        private const string s_namedItem = @"^\s*(?<name>\w+)\s*{$";

        #endregion

        #region Tokens
        /// <summary>
        /// Holds section and statement keywords, which are matched at the start of a line with an
        /// ordinal, case-sensitive comparison. Master and Slaves appear here only as names in error
        /// messages; their regexes spell those keywords out directly.
        /// </summary>
        private static class Tokens
        {
            public const string Header = "LIN_description_file";
            public const string ProtocolVersion = "LIN_protocol_version";
            public const string LanguageVersion = "LIN_language_version";
            public const string Speed = "LIN_speed";
            public const string ChannelNamePostfix = "Channel_name";

            public const string Nodes = "Nodes";
            public const string NodeComposition = "composite";
            public const string Signals = "Signals";
            public const string DiagnosticSignals = "Diagnostic_signals";
            public const string Frames = "Frames";
            public const string SporadicFrames = "Sporadic_frames";
            public const string EventTriggeredFrames = "Event_triggered_frames";
            public const string DiagnosticFrames = "Diagnostic_frames";
            public const string NodeAttributes = "Node_attributes";
            public const string ScheduleTables = "Schedule_tables";
            public const string SignalGroups = "Signal_groups";
            public const string SignalEncodingTypes = "Signal_encoding_types";
            public const string SignalRepresentation = "Signal_representation";

            public const string Master = "Master";
            public const string Slaves = "Slaves";
        }
        #endregion

        #region RegExs
        /// <summary>
        /// Each header statement ends with a semicolon. The version is quoted and may carry a
        /// prefix ending in an underscore, which is skipped.
        /// </summary>
        private static readonly Regex s_linProtocolVersionRegEx = new Regex(string.Concat(@"^\s*", Tokens.ProtocolVersion, @"\s*=\s*""(:?.+?_)?(?<version>", s_versionValue, @")""\s*;$"));
        private static readonly Regex s_linLanguageVersionRegEx = new Regex(string.Concat(@"^\s*", Tokens.LanguageVersion, @"\s*=\s*""(:?.+?_)?(?<version>", s_versionValue, @")""\s*;$"));
        private static readonly Regex s_linSpeedRegEx = new Regex(string.Concat(@"^\s*", Tokens.Speed, @"\s*=\s*(?<speed>", s_floatValue, @")\s*kbps\s*;$"));
        /// <summary>
        /// Channel_name captures a possibly empty word; for example, Channel_name = LIN1; gives
        /// LIN1.
        /// </summary>
        private static readonly Regex s_channelNamePostfixRegEx = new Regex(string.Concat(@"^\s*", Tokens.ChannelNamePostfix, @"\s*=\s*(?<postfix>\w*)\s*;$"));

        private static readonly Regex s_masterRegEx = new Regex(string.Concat(@"^Master\s*:\s*(?<master>\w+)\s*,\s*(?<timebaseMs>", s_floatValue, @")\s*ms,\s*(?<jitterMs>", s_floatValue, @")\s*ms\s*;$"));
        private static readonly Regex s_slavesRegEx = new Regex(@"^Slaves\s*:\s*(?<slaves>\w+(?:\s*,\s*\w+)*)\s*;$");

        private static readonly Regex s_configurationRegEx = new Regex(@"^\s*configuration\*(?<name>\w+)\s*{?$");

        /// <summary>
        /// Signal statements look like Sig1: 8, 0x00, M1, S1, S2; for a scalar or Sig2: 16, {0x00,
        /// 0xFF}, M1; for an array; subscribers are optional.
        /// </summary>
        private static readonly Regex s_signalRegEx = new Regex(string.Concat(@"^\s*(?<name>\w+)\s*:\s*(?<size>", s_integerValue, @")\s*,\s*((?<scalarInitValue>", s_integerValue, @")|({\s*(?<arrayInitValue>((", s_integerValue, @")\s*(,\s*(", s_integerValue, @")\s*)*))\s*}))\s*,\s*(?<publishedBy>\w+)\s*(,\s*(?<subscribedBy>\w+\s*(,\s*\w+\s*)*))?\s*;$"));
        private static readonly Regex s_diagnosticSignalRegEx = new Regex(string.Concat(@"^\s*(?<name>\w+)\s*:\s*(?<size>", s_integerValue, @")\s*,\s*(?<initValue>", s_integerValue, @")\s*;$"));

        /// <summary>
        /// Frame headers look like Frm1: 0x10, M1, 2 {, where the size and the brace are optional;
        /// the brace may instead open the next line.
        /// </summary>
        private static readonly Regex s_frameRegEx = new Regex(string.Concat(@"^\s*(?<name>\w+)\s*:\s*(?<id>", s_integerValue, @")\s*,\s*(?<publishedBy>\w+)\s*(,\s*(?<size>", s_integerValue, @"))?\s*{?$"));
        private static readonly Regex s_frameContentRegEx = new Regex(string.Concat(@"^\s*(?<name>\w+)\s*,\s*(?<offset>", s_integerValue, @")\s*;$"));
        private static readonly Regex s_sporadicFrameRegEx = new Regex(@"^\s*(?<name>\w+)\s*:\s*(?<frames>\w+(?:\s*,\s*\w+)*)\s*;$");
        private static readonly Regex s_eventTriggeredFrameRegEx = new Regex(string.Concat(@"^\s*(?<name>\w+)\s*:\s*(?<collisionResolver>\w+)\s*,\s*(?<id>", s_integerValue, @")\s*,\s*(?<frames>\w+(?:\s*,\s*\w+)*)\s*;$"));
        private static readonly Regex s_diagnosticFrameRegEx = new Regex(string.Concat(@"^\s*(?<name>\w+)\s*:\s*(?<id>", s_integerValue, @")\s*{?$"));
        private static readonly Regex s_diagnosticFrameContentRegEx = new Regex(string.Concat(@"^\s*(?<name>\w+)\s*,\s*(?<offset>", s_integerValue, @")\s*;$"));

        /// <summary>
        /// A node attribute block header is a node name, optionally followed by {.
        /// </summary>
        private static readonly Regex s_nodeRegEx = new Regex(@"^\s*(?<name>\w+)\s*{?$");
        private static readonly Regex s_linProtocolRegEx = new Regex(string.Concat(@"^\s*LIN_protocol\s*=\s*((""(:?.+?_)?(?<protocol>", s_versionValue, @")\s*"")|((:?.+?_)?(?<protocol>", s_versionValue, @")\s*))\s*;$"));
        private static readonly Regex s_configuredNadRegEx = new Regex(string.Concat(@"^\s*configured_NAD\s*=\s*(?<address>", s_integerValue, @")\s*;$"));
        private static readonly Regex s_initialNadRegEx = new Regex(string.Concat(@"^\s*initial_NAD\s*=\s*(?<address>", s_integerValue, @")\s*;$"));
        /// <summary>
        /// The form is supplier, function and an optional variant; for example, product_id = 0x1E,
        /// 0x0001, 1;.
        /// </summary>
        private static readonly Regex s_productIdRegEx = new Regex(string.Concat(@"^\s*product_id\s*=\s*(?<supplierId>", s_integerValue, @")\s*,\s*(?<functionId>", s_integerValue, @")\s*(,\s*(?<variant>", s_integerValue, @")\s*)?;$"));
        private static readonly Regex s_responseErrorRegEx = new Regex(@"^\s*response_error\s*=\s*(?<name>\w+)\s*;$");
        private static readonly Regex s_faultStateSignalsRegEx = new Regex(@"^\s*fault_state_signals\s*=\s*(?<signals>\w+(?:\s*,\s*\w+)*)\s*;$");
        private static readonly Regex s_p2MinRegEx = new Regex(string.Concat(@"^\s*P2_min\s*=\s*(?<time>", s_floatValue, @")\s*ms\s*;$"));
        private static readonly Regex s_stMinRegEx = new Regex(string.Concat(@"^\s*ST_min\s*=\s*(?<time>", s_floatValue, @")\s*ms\s*;$"));
        private static readonly Regex s_nAsTimeoutRegEx = new Regex(string.Concat(@"^\s*N_As_timeout\s*=\s*(?<time>", s_floatValue, @")\s*ms\s*;$"));
        private static readonly Regex s_nCrTimeoutRegEx = new Regex(string.Concat(@"^\s*N_Cr_timeout\s*=\s*(?<time>", s_floatValue, @")\s*ms\s*;$"));
        private static readonly Regex s_configurableFramesRegEx = new Regex(@"^\s*configurable_frames\s*{?$");
        private static readonly Regex s_responseToleranceRegEx = new Regex(string.Concat(@"^\s*response_tolerance\s*=\s*(?<value>", s_floatValue, @")\s*%\s*;$"));
        private static readonly Regex s_wakeupTimeRegEx = new Regex(string.Concat(@"^\s*wakeup_time\s*=\s*(?<time>", s_floatValue, @")\s*ms\s*;$"));
        private static readonly Regex s_powerOnTimeRegEx = new Regex(string.Concat(@"^\s*poweron_time\s*=\s*(?<time>", s_floatValue, @")\s*ms\s*;$"));
        /// <summary>
        /// This is the protocol 2.0 form with a message identifier, for example Frm1 = 0x1001;.
        /// </summary>
        private static readonly Regex s_configurableFrame20RegEx = new Regex(string.Concat(@"^\s*(?<name>\w+)\s*=\s*(?<id>", s_integerValue, @")\s*;$"));
        /// <summary>
        /// From protocol 2.1 on, a configurable frame is listed by name only, for example Frm1;.
        /// </summary>
        private static readonly Regex s_configurableFrame21OnwardsRegEx = new Regex(@"^\s*(?<name>\w+)\s*\s*;$");

        private static readonly Regex s_tableRegEx = new Regex(@"^\s*(?<name>\w+)\s*{$");
        private static readonly Regex s_commandRegEx = new Regex(string.Concat(@"^\s*(?<command>.+)*\s+delay\s+(?<delay>", s_floatValue, @")\s*ms\s*;$"));

        private static readonly Regex s_encodingRegEx = new Regex(@"^\s*(?<name>\w+)\s*{$");
        private static readonly Regex s_logicalValueRegEx = new Regex(string.Concat(@"^\s*logical_value\s*,\s*(?<value>", s_integerValue, @")\s*(?:,\s*""(?<info>.*)"")?\s*;$"));
        private static readonly Regex s_physicalValueRegEx = new Regex(string.Concat(@"^\s*physical_value\s*,\s*(?<min>", s_integerValue, @")\s*,\s*(?<max>", s_integerValue, @")\s*,\s*(?<gain>", s_signedFloatValue, @")\s*,\s*(?<offset>", s_signedFloatValue, @")\s*(?:,\s*""(?<info>.*)"")?\s*;$"));
        private static readonly Regex s_bcdValueRegEx = new Regex(@"^\s*bcd_value\s*;$");
        private static readonly Regex s_asciiValueRegEx = new Regex(@"^\s*ascii_value\s*;$");

        /// <summary>
        /// Matches a representation statement such as Enc1: Sig1, Sig2;, with the encoding name
        /// before the colon.
        /// </summary>
        private static readonly Regex s_representationEncodingRegEx = new Regex(@"^\s*(?<encoding>\w+)\s*:\s*(?<signals>\w+(\s*,\s*\w*)*)\s*;$");
        #endregion

        /// <summary>
        /// These protocol versions decide which node attributes are required and how configurable
        /// frames are written.
        /// </summary>
        private static readonly Version s_v20 = new Version(2, 0);
        private static readonly Version s_v21 = new Version(2, 1);

        /// <summary>
        /// Required makes a missing item an error. Optional lets the caller continue, with the
        /// reader position left where it was before the attempt.
        /// </summary>
        private enum Requirement
        {
            Required,

            Optional,
        }
    }
}
