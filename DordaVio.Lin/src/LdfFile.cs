using System;
using System.Collections.Generic;

namespace DordaVio.Lin
{
    /// <summary>
    /// Defines the properties, nodes, signals and frames in a LIN description file.
    /// </summary>
    public sealed class LdfFile
    {
        /// <summary>
        /// Both LinSpeedKbps and LinSpeedKilobaud return this one field, so the two properties can
        /// never disagree.
        /// </summary>
        private readonly double m_linSpeedInKilobaud; // kilobits/second => kilobaud

        /// <summary>
        /// Versions, speed and postfix are fixed at construction; every other setting is filled in
        /// later through internal setters or the dictionaries.
        /// </summary>
        internal LdfFile(Version linProtocolVersion, Version linLanguageVersion, double linSpeedKiloBaud, string channelNamePostfix)
        {
            LinProtocolVersion = linProtocolVersion;
            LinLanguageVersion = linLanguageVersion;
            m_linSpeedInKilobaud = linSpeedKiloBaud;
            ChannelNamePostfix = channelNamePostfix;

            // Every collection starts empty rather than null, so callers can enumerate a section
            // the file left out without a null check.
            Nodes = new Dictionary<string, LdfNode>();
            // Composite node entries hold node names only; a name need not match a key in Nodes
            // unless the parser checks it.
            CompositeNodes = new Dictionary<string, string[]>();
            Signals = new Dictionary<string, LdfSignal>();
            Frames = new Dictionary<string, LdfFrame>();
            Encodings = new Dictionary<string, LdfSignalEncoding>();
            ScheduleTables = new Dictionary<string, LdfScheduleTable>();
            // Diagnostic signals and frames are kept apart from Signals and Frames, so a lookup by
            // name in one does not find entries in the other.
            DiagnosticSignals = new Dictionary<string, LdfSignal>();
            DiagnosticFrames = new Dictionary<string, LdfFrame>();
            SporadicFrames = new Dictionary<string, LdfSporadicFrame>();
            // All keys use the default ordinal, case sensitive string comparer, so names differing
            // only in case are distinct entries.
            EventTriggeredFrames = new Dictionary<string, LdfEventTriggeredFrame>();
        }

        /// <summary>The LIN protocol version.</summary>
        public Version LinProtocolVersion { get; private set; }

        /// <summary>The LIN language version.</summary>
        public Version LinLanguageVersion { get; private set; }

        /// <summary>The KiloBytes/Sec value this file specifies to use.</summary>
        [Obsolete("The value returned in this property is actually in kilobaud not kilobytes per second. To avoid future confusion, please use the new LinSpeedKiloBaud property instead.", false)]
        public double LinSpeedKbps { get { return m_linSpeedInKilobaud; } }

        /// <summary>The speed in KiloBaud this file specifies to use.</summary>
        public double LinSpeedKilobaud { get { return m_linSpeedInKilobaud; } }

        /// <summary>
        /// The timebase in milliseconds this file specifies to use.
        /// </summary>
        public double? TimebaseMs { get; internal set; }

        /// <summary>
        /// The jitter in milliseconds this file specifies to use.
        /// </summary>
        public double? JitterMs { get; internal set; }

        /// <summary>The channel name postfix if this file specifies one.</summary>
        public string ChannelNamePostfix { get; private set; }

        /// <summary>Name/Node pairs.</summary>
        public Dictionary<string, LdfNode> Nodes { get; private set; }

        /// <summary>Composite Node/Nodes &lt;Composite Node Name, Node names&gt; pairs.</summary>
        public Dictionary<string, string[]> CompositeNodes { get; private set; }

        /// <summary>Name/Signal pairs.</summary>
        public Dictionary<string, LdfSignal> Signals { get; private set; }

        /// <summary>Name/Frame pairs.</summary>
        public Dictionary<string, LdfFrame> Frames { get; private set; }

        /// <summary>Name/Signal encoding pairs.</summary>
        public Dictionary<string, LdfSignalEncoding> Encodings { get; private set; }

        /// <summary>Name/Table pairs.</summary>
        public Dictionary<string, LdfScheduleTable> ScheduleTables { get; private set; }

        /// <summary>Name/Signal diagnostic pairs.</summary>
        public Dictionary<string, LdfSignal> DiagnosticSignals { get; private set; }

        /// <summary>Name/Frame diagnostic pairs.</summary>
        public Dictionary<string, LdfFrame> DiagnosticFrames { get; private set; }

        /// <summary>Name/Sporadic Frame pairs.</summary>
        public Dictionary<string, LdfSporadicFrame> SporadicFrames { get; private set; }

        /// <summary>Name/Event Triggered Frame pairs.</summary>
        public Dictionary<string, LdfEventTriggeredFrame> EventTriggeredFrames { get; private set; }
    }
}
