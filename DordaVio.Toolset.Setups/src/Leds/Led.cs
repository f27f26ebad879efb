/*
 * Represents one LED at a fixed index inside a LedPattern, with a single persisted color mode held
 * in a static smart property. Serialize writes version 1, the base data and the color mode.
 * Deserialize rejects newer versions and reads the same sequence. Changes to the color mode go
 * through the smart property, whose callback raises ColorModeChanged.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    ///   Represents a single LED.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class Led : SetupElement
    {
        #region Persistence

        private const Int32 s_currentVersion = 1;

        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            Int32 persistedVersion = reader.ReadInt32();

            // Any stored version above 1 throws an IOException. Versions at or below 1 are all
            // read with the same layout.
            if (persistedVersion > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            // The base data is read before the color mode, matching Serialize.
            base.Deserialize(reader);
            s_colorMode.Read(this, reader);
        }

        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_colorMode.Write(this, writer);
        }

        #endregion

        /// <summary>
        /// This descriptor is shared by all LEDs and holds each instance's color mode.
        /// </summary>
        private static readonly SmartProperty<LedColorMode, Led> s_colorMode;

        internal Led(LedPattern pattern, Int32 index)
        {
            this.Pattern = pattern;
            this.Index = index;
            // Every new LED starts with the Unused color mode.
            s_colorMode.SetValue(this, LedColorMode.Unused);
        }

        public LedColorMode ColorMode
        {
            get
            {
                return s_colorMode.GetValue(this);
            }
            set
            {
                if (this.LockedByParent)
                {
                    throw new NotEditableException();
                }

                // Assigning the current value stores nothing.
                if (ColorMode != value)
                {
                    s_colorMode.SetValue(this, value);
                }
            }
        }

        public event EventHandler ColorModeChanged;

        private void OnColorModeChanged()
        {
            this.NotifyEventHandler(this.ColorModeChanged);
        }

        /// <summary>
        ///   Gets the pattern.
        /// </summary>
        /// <value>The pattern.</value>
        public LedPattern Pattern { get; private set; }

        /// <summary>
        ///   Gets the index of this instance in the <see cref="LedCollection">LEDs collection</see>.
        /// </summary>
        /// <value>The index.</value>
        public Int32 Index { get; private set; }

        protected override void OnValidate()
        {
            base.OnValidate();
        }

        static Led()
        {
            ParameterExpression parameter = Expression.Parameter(typeof(Led), "led");
            // The getter is built by reflection on "get_ColorMode", so the ColorMode property must
            // keep that name or type initialization fails.
            var colorModeGetter = Expression.Lambda<Func<Led, LedColorMode>>(Expression.Property(parameter, typeof(Led).GetMethod("get_ColorMode")), parameter);
            s_colorMode = CreateProperty(
                colorModeGetter,
                new EnumData<Led, LedColorMode>((led, colorMode) => led.OnColorModeChanged()));
        }
    }
}
