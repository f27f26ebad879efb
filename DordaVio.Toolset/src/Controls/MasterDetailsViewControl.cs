/*
 * Content control for a master/details layout that exposes header, master and footer templates
 * plus sizing and scrollbar settings as dependency properties. On every render size change it
 * looks up the template's TopLevelGrid and reads column 0 as master, column 1 as a settings column
 * and column 2 as detail. It then recomputes the master and detail columns' minimum and maximum
 * widths so both fit beside the settings column.
 */
namespace DordaVio.Toolset.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    public class MasterDetailsViewControl : ContentControl
    {
        #region Static Fields

        /// <summary>
        /// The header, master view and footer templates are only stored as ControlTemplate values;
        /// this class never reads them itself.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(
                nameof(Header),
                typeof(ControlTemplate),
                typeof(MasterDetailsViewControl));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(
                nameof(Description),
                typeof(string),
                typeof(MasterDetailsViewControl));

        public static readonly DependencyProperty MasterViewProperty =
            DependencyProperty.Register(
                nameof(MasterView),
                typeof(ControlTemplate),
                typeof(MasterDetailsViewControl));

        public static readonly DependencyProperty FooterProperty =
            DependencyProperty.Register(
                nameof(Footer),
                typeof(ControlTemplate),
                typeof(MasterDetailsViewControl));

        /// <summary>
        /// By default the master column sizes to its content, while the detail column is one star
        /// and takes the remaining space.
        /// </summary>
        public static readonly DependencyProperty DefaultMasterColumnWidthProperty =
            DependencyProperty.Register(
                nameof(DefaultMasterColumnWidth),
                typeof(GridLength),
                typeof(MasterDetailsViewControl),
                new PropertyMetadata(GridLength.Auto));

        /// <summary>
        /// There is no default metadata, so both minimum widths are 0 until set;
        /// OnRenderSizeChanged reads them on each resize.
        /// </summary>
        public static readonly DependencyProperty MinimumMasterColumnWidthProperty =
            DependencyProperty.Register(
                nameof(MinimumMasterColumnWidth),
                typeof(double),
                typeof(MasterDetailsViewControl));

        public static readonly DependencyProperty DefaultDetailColumnWidthProperty =
            DependencyProperty.Register(
                nameof(DefaultDetailColumnWidth),
                typeof(GridLength),
                typeof(MasterDetailsViewControl),
                new PropertyMetadata(new GridLength(1, GridUnitType.Star)));

        public static readonly DependencyProperty MinimumDetailColumnWidthProperty =
            DependencyProperty.Register(
                nameof(MinimumDetailColumnWidth),
                typeof(double),
                typeof(MasterDetailsViewControl));

        /// <summary>
        /// By default the detail view scrolls vertically as needed, and horizontal scrolling is
        /// disabled.
        /// </summary>
        public static readonly DependencyProperty DetailsViewHorizontalScrollBarVisibilityProperty =
            DependencyProperty.Register(
                nameof(DetailsViewHorizontalScrollBarVisibility),
                typeof(ScrollBarVisibility),
                typeof(MasterDetailsViewControl),
                new PropertyMetadata(ScrollBarVisibility.Disabled));

        public static readonly DependencyProperty DetailsViewVerticalScrollBarVisibilityProperty =
            DependencyProperty.Register(
                nameof(DetailsViewVerticalScrollBarVisibility),
                typeof(ScrollBarVisibility),
                typeof(MasterDetailsViewControl),
                new PropertyMetadata(ScrollBarVisibility.Auto));

        /// <summary>
        /// Nullable flag with a null default that binds two-way by default. Bindings write changes
        /// back to their source without an explicit Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty SettingsPanelIsVisibleProperty =
            DependencyProperty.Register(
                nameof(SettingsPanelIsVisible),
                typeof(bool?),
                typeof(MasterDetailsViewControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        #endregion

        #region Constructors

        public MasterDetailsViewControl() : base() { }

        #endregion

        #region Properties

        public ControlTemplate Header
        {
            get => (ControlTemplate)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }


        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }


        public ControlTemplate MasterView
        {
            get => (ControlTemplate)GetValue(MasterViewProperty);
            set => SetValue(MasterViewProperty, value);
        }


        public ControlTemplate Footer
        {
            get => (ControlTemplate)GetValue(FooterProperty);
            set => SetValue(FooterProperty, value);
        }


        public GridLength DefaultMasterColumnWidth
        {
            get => (GridLength)GetValue(DefaultMasterColumnWidthProperty);
            set => SetValue(DefaultMasterColumnWidthProperty, value);
        }

        public double MinimumMasterColumnWidth
        {
            get => (double)GetValue(MinimumMasterColumnWidthProperty);
            set => SetValue(MinimumMasterColumnWidthProperty, value);
        }


        public GridLength DefaultDetailColumnWidth
        {
            get => (GridLength)GetValue(DefaultDetailColumnWidthProperty);
            set => SetValue(DefaultDetailColumnWidthProperty, value);
        }


        public double MinimumDetailColumnWidth
        {
            get => (double)GetValue(MinimumDetailColumnWidthProperty);
            set => SetValue(MinimumDetailColumnWidthProperty, value);
        }


        public ScrollBarVisibility DetailsViewHorizontalScrollBarVisibility
        {
            get => (ScrollBarVisibility)GetValue(DetailsViewHorizontalScrollBarVisibilityProperty);
            set => SetValue(DetailsViewHorizontalScrollBarVisibilityProperty, value);
        }


        public ScrollBarVisibility DetailsViewVerticalScrollBarVisibility
        {
            get => (ScrollBarVisibility)GetValue(DetailsViewVerticalScrollBarVisibilityProperty);
            set => SetValue(DetailsViewVerticalScrollBarVisibilityProperty, value);
        }


        public bool? SettingsPanelIsVisible
        {
            get => (bool?)GetValue(SettingsPanelIsVisibleProperty);
            set => SetValue(SettingsPanelIsVisibleProperty, value);
        }

        #endregion

        #region Methods

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Without a template part named TopLevelGrid nothing is adjusted. When the part exists
            // it must hold at least three column definitions, or the indexing below throws.
            if (GetTemplateChild("TopLevelGrid") is Grid topLevelGrid)
            {
                ColumnDefinition masterColumnDefinition = topLevelGrid.ColumnDefinitions[0];
                // The settings column's width comes from the last layout pass, not from its column
                // definition.
                var settingsColumnWidth = topLevelGrid.ColumnDefinitions[1].ActualWidth;
                ColumnDefinition detailColumnDefinition = topLevelGrid.ColumnDefinitions[2];
                // When the configured minimums plus the settings column don't fit, the space
                // beside the settings column is split 40/60. Example: width 500, settings 50 and
                // minimums 300 and 300 give 650 > 500, so the master minimum is 180 and the detail
                // minimum is 270.
                if (MinimumDetailColumnWidth + MinimumMasterColumnWidth + settingsColumnWidth > sizeInfo.NewSize.Width)
                {
                    var actualWidth = sizeInfo.NewSize.Width - settingsColumnWidth;
                    masterColumnDefinition.MinWidth = Math.Max(actualWidth * 0.4, 0);
                    detailColumnDefinition.MinWidth = Math.Max(actualWidth * 0.6, 0);
                }
                else
                {
                    // Otherwise the configured minimums apply unchanged.
                    masterColumnDefinition.MinWidth = MinimumMasterColumnWidth;
                    detailColumnDefinition.MinWidth = MinimumDetailColumnWidth;
                }

                // Max widths are computed after the minimums because each one uses the other
                // column's new MinWidth, so neither column can grow into the other's minimum. In
                // the 500 example, master max is 500-50-270=180 and detail max is 500-50-180=270,
                // which fixes both. Math.Max keeps both at 0 when the control is narrower than the
                // settings column.
                masterColumnDefinition.MaxWidth = Math.Max(sizeInfo.NewSize.Width - settingsColumnWidth - detailColumnDefinition.MinWidth, 0);
                detailColumnDefinition.MaxWidth = Math.Max(sizeInfo.NewSize.Width - settingsColumnWidth - masterColumnDefinition.MinWidth, 0);
            }
        }

        #endregion
    }
}
