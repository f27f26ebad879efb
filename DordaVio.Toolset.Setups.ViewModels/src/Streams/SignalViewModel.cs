namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    #region Using Directives

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Linq.Expressions;
    using DordaVio.Toolset.Setups.Streams;
    using DordaVio.Toolset.ViewModels;
    using System.Windows.Media;

    #endregion Using Directives

    /// <summary>
    /// Defines a signal provided by <see cref="CanPacket.CanPacketContent"/>. 
    /// It defines a set of characteristics that are subsequently used by a viewer to present a signal graphically.
    /// </summary>
    /// <seealso cref="DordaVio.Toolset.Setups.Streams.CAN.CanPacket"/>
    /// <seealso cref="CanPacket.CanPacketContent"/>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class SignalViewModel : NotifyPropertyChangedBase
    {
        #region Fields

        /// <summary>
        /// The only mutable state, so that a viewer can show or hide the signal without rebuilding
        /// it.
        /// </summary>
        private Visibility m_visibility;

        #endregion Fields

        #region .ctor

        /// <summary>
        /// All values except Visibility are fixed at construction; nothing in this class checks
        /// them, so a null name, tooltip or brush is stored as given.
        /// </summary>
        public SignalViewModel(string name, string toolTip, bool isLeastSignificantBit, bool isMostSignificantBit, bool isBigEndian, Brush brush, int? muxIndex, Visibility visibility)
        {
            Name = name;
            ToolTip = toolTip;
            IsLeastSignificantBit = isLeastSignificantBit;
            IsMostSignificantBit = isMostSignificantBit;
            IsBigEndian = isBigEndian;
            Brush = brush;
            // Null means the signal belongs to no mux index.
            MuxIndex = muxIndex;
            Visibility = visibility;
        }

        #endregion .ctor

        #region Public Properties


        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the tool tip.
        /// </summary>
        /// <value>The tool tip.</value>
        public string ToolTip { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is least significant bit.
        /// </summary>
        /// <value>
        ///   <see langword="true" /> if this instance is least significant bit; otherwise, <see langword="false" />.
        /// </value>
        public bool IsLeastSignificantBit { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is most significant bit.
        /// </summary>
        /// <value>
        ///   <see langword="true" /> if this instance is most significant bit; otherwise, <see langword="false" />.
        /// </value>
        public bool IsMostSignificantBit { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is big endian.
        /// </summary>
        /// <value>
        ///   <see langword="true" /> if this instance is big endian; otherwise, <see langword="false" />.
        /// </value>
        public bool IsBigEndian { get; private set; }

        /// <summary>
        /// Gets the brush.
        /// </summary>
        /// <value>The brush.</value>
        public Brush Brush { get; private set; }

        /// <summary>
        /// Gets the index of the mux.
        /// </summary>
        /// <value>The index of the mux.</value>
        public int? MuxIndex { get; private set; }

        #region Visibility

        /// <summary>
        /// Gets or sets the visibility.
        /// </summary>
        /// <value>The visibility.</value>
        public Visibility Visibility
        {
            get { return m_visibility; }
            set
            {
                // Raising the change notification only on a real change keeps bound viewers from
                // redrawing when the same value is set again, for example Collapsed over
                // Collapsed.
                if (value != m_visibility)
                {
                    m_visibility = value;
                    // The expression form names the property without a string literal, so renaming
                    // Visibility keeps the notification in step.
                    OnPropertyChanged(() => Visibility);
                }
            }
        }

        #endregion Visibility

        #endregion Public Properties
    }
}
