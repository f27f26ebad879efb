using System.Collections.Generic;

namespace DordaVio.Lin
{
    /// <summary>
    /// Node (master or slave) details defined in the LDF file.
    /// </summary>
    public sealed class LdfNode
    {
        internal LdfNode(string name, bool isMaster)
        {
            Name = name;
            IsMaster = isMaster;

            // These defaults apply until the parser overrides them: P2 min 50 ms, ST min 0 ms, and
            // 1000 ms for both N_As and N_Cr timeouts.
            P2MinMs = 50;
            StMinMs = 0;
            // The timeout defaults are set for every node, although the remarks say they only
            // matter for the master.
            NAsTimeoutMs = 1000;
            NCrTimeoutMs = 1000;

            // For a master every value is null; for a slave each value is the frame ID, so a null
            // check on a value tells which side filled it.
            Frames = new Dictionary<string, int?>();
        }

        /// <summary>The name of the node.</summary>
        public string Name { get; private set; }

        /// <summary>If true, this is a master node.</summary>
        /// <remarks>Value false means it is a slave node.</remarks>
        public bool IsMaster { get; private set; }

        /// <summary>The LIN protocol version.</summary>
        public System.Version LinProtocolVersion { get; internal set; }

        /// <summary>The configured NAD (IsMaster == false only).</summary>
        public int ConfiguredNodeAddressForDiagnostic { get; internal set; }

        /// <summary>The initial NAD (IsMaster == false only).</summary>
        public int? InitialNodeAddressForDiagnostic { get; internal set; }

        /// <summary>The Supplier ID.</summary>
        public int? SupplierId { get; internal set; }

        /// <summary>The Function ID.</summary>
        public int? FunctionId { get; internal set; }

        /// <summary>The signal variant.</summary>
        public int? Variant { get; internal set; }

        /// <summary>The response error signal name (IsMaster == false only).</summary>
        public string ResponseErrorSignal { get; internal set; }

        /// <summary>The fault state signal names (IsMaster == false only).</summary>
        public string[] FaultStateSignals { get; internal set; }

        /// <summary>The max response time in milliseconds (IsMaster == false only).</summary>
        /// <remarks>The default value is 50 ms.</remarks>
        public double P2MinMs { get; internal set; }

        /// <summary>The max frame stream time in milliseconds (IsMaster == false only).</summary>
        /// <remarks>The default value is 0 ms.</remarks>
        public double StMinMs { get; internal set; }

        /// <summary>The sender wait for receiver timeout in milliseconds (IsMaster only).</summary>
        /// <remarks>The default value is 1000 ms.</remarks>
        public double NAsTimeoutMs { get; internal set; }

        /// <summary>The receiver wait for sender timeout in milliseconds (IsMaster only).</summary>
        /// <remarks>The default value is 1000 ms.</remarks>
        public double NCrTimeoutMs { get; internal set; }

        /// <summary>Frame names and ID pairs.</summary>
        /// <remarks>
        /// If Value is null, the Node is a master node and Key is the frame name.
        /// If Value is not null, the Node is a slave node and Key is the frame name, and Value is the ID.
        /// </remarks>
        public Dictionary<string, int?> Frames { get; private set; }

        /// <summary>The tolerance of the slave node response frequency (IsMaster == false only).</summary>
        public double? ResponseTolerancePerc { get; internal set; }

        /// <summary>
        /// The (maximum) wakeup time in milliseconds (IsMaster only).
        /// </summary>
        /// <remarks>
        /// The default value is 250 ms.
        /// The permitted range is [70, 5000], however the master does not accept frame headers from slave nodes
        /// until the systemWakeupTime (AWAKE), as defined by the schedule table or analog wake up start event,
        /// has expired plus an additional 20 ms tolerance.
        /// </remarks>
        public double? WakeupTimeMs { get; internal set; }

        /// <summary>
        /// The (maximum) power on time in milliseconds (IsMaster only).
        /// </summary>
        /// <remarks>
        /// The default value is 500 ms.
        /// The permitted rangle is [100, 10000].
        /// </remarks>
        public double? PowerOnTimeMs { get; internal set; }
    }
}
