using System;
using System.Globalization;
using DordaVio.Toolset.Setups.Leds;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Provides an implementation of <see cref="ISetupRenderer"/> for the <see cref="LedConfiguration"/> class.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedConfigurationRenderer : SetupElementRenderer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LedConfigurationRenderer"/>.
        /// </summary>
        public LedConfigurationRenderer(ILedConfiguration configuration)
            : base(configuration)
        {
            // Properties are filled once at construction and are read-only afterwards.
            Populate(configuration);
        }

        /// <summary>
        /// Gets the cluster type of the <see cref="ILedConfiguration"/> that was rendered.
        /// </summary>
        public string ClusterType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the ordered priorities of the rendered <see cref="ILedConfiguration"/>.
        /// </summary>
        public string Priorities
        {
            get;
            private set;
        }

        private void Populate(ILedConfiguration configuration)
        {
            Identifier = configuration.Name;
            Name = configuration.Name;
            // A configuration with no cluster key gets an empty cluster type, which matches no LED
            // position map in the pattern renderer.
            ClusterType = configuration.ClusterKey != null ? configuration.ClusterKey.Name : String.Empty;
            Priorities = String.Empty;

            // Priorities are numbered from 1 while pattern indices passed to children stay
            // zero-based.
            int index = 0;
            foreach (LedPattern pattern in configuration.Patterns)
            {
                // Each priority ends in a newline, e.g. "1 - Oil\n2 - Fuel\n".
                Priorities += String.Format(CultureInfo.InvariantCulture, "{0} - {1}\n", index + 1, pattern.Name);
                Children.Add(new LedPatternRenderer(this, pattern, index));
                index++;
            }
        }
    }
}
