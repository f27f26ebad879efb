namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for MathChannelView.xaml
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "ChannelView")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public partial class MathChannelView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MathChannelView"/> class.
        /// </summary>
        public MathChannelView()
        {
            // The XAML-named radio buttons exist only after this call.
            this.InitializeComponent();
        }

#pragma warning disable SA1600 // Elements must be documented
        public bool ShowAdvancedOptions
        {
            // The cast assumes a bool is stored. The registration declares typeof(bool) with a
            // default of false, so WPF never hands back null here, even before a value has been
            // set.
            get { return (bool)this.GetValue(ShowAdvancedOptionsProperty); }
            // Setting through SetValue, rather than a field, lets bindings, styles and change
            // notification see the new value. Bindings may skip this setter and call SetValue
            // directly, so put any logic in the property metadata.
            set { this.SetValue(ShowAdvancedOptionsProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ShowAdvancedOptions.  This enables animation, styling, binding, etc...
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        static readonly DependencyProperty ShowAdvancedOptionsProperty =
            DependencyProperty.Register("ShowAdvancedOptions", typeof(bool), typeof(MathChannelView), new PropertyMetadata(false));
#pragma warning restore SA1600 // Elements must be documented
    }
}
