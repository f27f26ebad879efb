namespace DordaVio.Toolset.Shell.Watch.Controls
{
    using System.Globalization;
    using System.Windows;

    /// <summary>
    /// Interaction logic for MapControl.xaml: shows the track map and where on the lap the car is.
    /// </summary>
    public partial class MapControl : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty LapDistanceProperty =
            DependencyProperty.Register("LapDistance", typeof(double), typeof(MapControl),
                new FrameworkPropertyMetadata(0.0, (d, e) => ((MapControl)d).LapDistanceText.Text = ((double)e.NewValue).ToString("F0", CultureInfo.CurrentCulture)));

        public MapControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the distance the car has gone round the lap.
        /// </summary>
        public double LapDistance
        {
            get { return (double)GetValue(LapDistanceProperty); }
            set { SetValue(LapDistanceProperty, value); }
        }
    }
}
