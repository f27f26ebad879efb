using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using DordaVio.Toolset.Setups.Leds;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Provides an implementation of <see cref="ISetupElementRenderer"/> for the <see cref="LedPattern"/> class.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedPatternRenderer : EnableableSetupElementRenderer
    {
        /// <summary>
        /// Maps a zero-based LED index to the label position for known cluster types; index 3 on
        /// the six-LED clusters renders as LED 14.
        /// </summary>
        private static readonly Dictionary<string, int[]> s_clusterTypeLedPositionMap = new Dictionary<string, int[]>()
        { 
            { "CCW Mk2 Alarm LEDs", new[] { 1, 2, 3, 14, 15, 16 } },
            { "CDU Alarm LEDs", new[] { 1, 2, 3, 14, 15, 16 } },
            { "ICD Alarm LEDs", new[] { 9, 10, 11, 12, 13, 14, 15, 16 } },
            { "LMP1 Alarm LEDs", new[] { 1, 2, 3, 14, 15, 16 } }
        };

        private readonly Dictionary<string, string> m_leds = new Dictionary<string, string>();
        private readonly Collection<string> m_conditions = new Collection<string>();
        
        /// <summary>
        /// Initializes a new instance of the <see cref="LedPatternRenderer"/>.
        /// </summary>
        public LedPatternRenderer(LedConfigurationRenderer parent, ILedPattern pattern, int patternIndex)
            : base(pattern)
        {
            if (parent == null) throw new ArgumentNullException("parent");

            Populate(parent, pattern, patternIndex);
        }

        /// <summary>
        /// Gets the flash setting of the <see cref="ILedPattern"/>.
        /// </summary>
        public string Flash
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="ILedPattern"/> primary color of the LED in its 'on' state.
        /// </summary>
        public Color PrimaryColor
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="ILedPattern"/> Brightness (%) of the LED in its 'on' state.
        /// </summary>
        public string PrimaryBrightness
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="ILedPattern"/> secondary color of the LED in its 'on' state.
        /// </summary>
        public Color? SecondaryColor
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="ILedPattern"/> Brightness (%) of the LED in its 'off' state.
        /// </summary>
        public string SecondaryBrightness
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="ILedPattern"/> LED(s).
        /// </summary>
        /// <remarks>
        /// The key is the label of the LED position.
        /// The value is the label of its LedColorMode value, or the enabled label when the pattern does not flash.
        /// </remarks>
        public IReadOnlyDictionary<string, string> Leds
        {
            get { return m_leds; }
        }

        /// <summary>
        /// Gets the <see cref="ILedPattern"/> conditions.
        /// </summary>
        public IEnumerable<string> Conditions
        {
            get { return m_conditions; }
        }

        private void Populate(LedConfigurationRenderer parent, ILedPattern pattern, int patternIndex)
        {
            // The identifier uses the pattern's position, so reordering patterns changes which
            // patterns are paired in a comparison.
            Identifier = String.Format(CultureInfo.CurrentCulture, ComparisonResources.LedPatternIdFormat, patternIndex);
            Name = pattern.Name;

            // Secondary colour and brightness are only set for flashing patterns; otherwise
            // SecondaryColor stays null.
            if (pattern.Flash)
            {
                Flash = String.Format(CultureInfo.CurrentCulture, ComparisonResources.LedFlashOnFormat, pattern.OnPeriod.TotalSeconds, pattern.OffPeriod.TotalSeconds);
                SecondaryColor = pattern.SecondaryColor;
                SecondaryBrightness = String.Format(CultureInfo.CurrentCulture, ComparisonResources.PercentageFormat, pattern.SecondaryBrightness);
            }
            else
            {
                Flash = ComparisonResources.Off;
            }
            PrimaryColor = pattern.PrimaryColor;
            PrimaryBrightness = String.Format(CultureInfo.CurrentCulture, ComparisonResources.PercentageFormat, pattern.PrimaryBrightness);

            int[] ledPositionMap;
            // Cluster types not in the map keep raw LED indices.
            bool ledPositionMapExists = s_clusterTypeLedPositionMap.TryGetValue(parent.ClusterType, out ledPositionMap);
            foreach (Led led in pattern.Leds.Where(l => l.ColorMode != LedColorMode.Unused))
            {
                int ledIndex = led.Index;
                // Indices beyond the map length fall back to the raw index.
                if (ledPositionMapExists && led.Index < ledPositionMap.Count())
                {
                    ledIndex = ledPositionMap[ledIndex];
                }
                var ledKeyLabel = String.Format(CultureInfo.CurrentCulture, ComparisonResources.LedFormat, ledIndex);
                // A steady pattern lists every used LED as enabled, whatever its colour mode.
                var state = pattern.Flash ? EnumLabelConverter.Format(led.ColorMode) : ComparisonResources.Enabled;
                // Add throws on a duplicate key, so two LEDs resolving to the same label fail
                // rendering.
                m_leds.Add(ledKeyLabel, state);
            }

            foreach (LedCondition condition in pattern.Conditions)
            {
                m_conditions.Add(LedConditionRenderer.RenderConditionAsString(condition));
            }
        }
    }
}
