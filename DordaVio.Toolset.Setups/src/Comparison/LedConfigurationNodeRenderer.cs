using System;
using DordaVio.Toolset.Setups.Leds;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Provides an implementation for the <see cref="ISetupNodeRenderer"/> interface which is
    /// used to generate the text rendition of <see cref="ILedConfigurationNode"/> objects.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedConfigurationNodeRenderer : SetupNodeRenderer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LedConfigurationNodeRenderer"/> class.
        /// </summary>
        /// <param name="node">The <see cref="ILedConfigurationNode"/> that will be rendered to text.</param>
        /// <param name="hash">Hash from a previous run that can be used for comparison.</param>
        public LedConfigurationNodeRenderer(ILedConfigurationNode node, string hash)
            : base(node, hash)
        {
            // A locked node gets no children, so its contents are left out of the text.
            if (!IsLocked)
            {
                Populate(node);
            }
        }

        private void Populate(ILedConfigurationNode node)
        {
            // Add the LED configurations for this setup.
            foreach (LedConfiguration configuration in node.Configurations)
            {
                // Each configuration becomes a child in enumeration order, which sets the pattern
                // priority numbering.
                Children.Add(new LedConfigurationRenderer(configuration));
            }
        }
    }
}
