namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.Channels;
    using DordaVio.Toolset.Setups.Functions;
    using DordaVio.Toolset.Setups.Nodes;
    using System;
    using System.Linq;

    /// <summary>
    /// Renders <see cref="DebugChannelsNode"/> as comparison data.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class DebugChannelsNodeRenderer : SetupNodeRenderer
    {
        /// <summary>
        /// Comparison rendering for enabled state.
        /// </summary>
        private const string s_enabled = "Enabled";
        
        /// <summary>
        /// A collection of identification to debug enabled entries.
        /// </summary>
        private readonly ReportDictionary m_nodesToDebugChannelsEnabled = new ReportDictionary();

        /// <summary>
        /// Fills the entries only when the base reports the node as unlocked. A locked node yields
        /// an empty dictionary.
        /// </summary>
        internal DebugChannelsNodeRenderer(DebugChannelsNode node, string hash)
            : base(node, hash)
        {
            if (!IsLocked)
            {
                Populate(node);
            }
        }

        /// <summary>
        /// Gets the entries.
        /// </summary>
        public ReportDictionary Entries
        {
            get { return m_nodesToDebugChannelsEnabled; }
        }
        
        /// <summary>
        /// Populates the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        private void Populate(DebugChannelsNode node)
        {
            // Populate the debug channels dictionary.
            var debugableNodes = from item in node.Setup.SetupNodes
                                 where item.SupportsDebug && item.IsEnabled
                                 orderby item.Name
                                 select item;
            foreach (var item in debugableNodes)
            {
                // Entry has debugging enabled.
                if (item.IsDebugEnabled)
                {
                    // Nodes with debugging off are left out entirely, with no "disabled" entry. A
                    // node missing from one setup therefore shows as a difference. How a duplicate
                    // name behaves depends on ReportDictionary.Add.
                    m_nodesToDebugChannelsEnabled.Add(item.Name, s_enabled);
                }
            }
        }
    }
}
