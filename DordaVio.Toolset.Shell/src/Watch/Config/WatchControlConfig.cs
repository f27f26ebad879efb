using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;

using DordaVio.Toolset.Shell.Watch.ViewModel;
using DordaVio.Toolset.Shell.Watch.Service;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Contains the information required to deserialize a <see cref="IWatchControlViewModel"/>.
    /// </summary>
    [Serializable]
    public abstract class WatchControlConfig
    {
        /// <summary>
        /// A converter to FontStyle.
        /// </summary>
        private static FontStyleConverter s_fontStyleConverter = new FontStyleConverter();

        /// <summary>
        /// A converter to Font Weight.
        /// </summary>
        private static FontWeightConverter s_fontWeightConverter = new FontWeightConverter();

        /// <summary>
        /// A converter to FontFamily.
        /// </summary>
        private static FontFamilyConverter s_fontFamilyConverter = new FontFamilyConverter();

        /// <summary>
        /// Creates a view model instance based on the given parameters.
        /// </summary>
        /// 
        /// <param name="context">The context.</param>
        /// <param name="page">The page.</param>
        internal abstract IWatchControlViewModel CreateViewModel(WatchSectionContext context, 
            IWatchPageViewModel page);

        /// <summary>
        /// Initializes a new instance of the <see cref="WatchControlConfig"/> class.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        /// 
        /// <exception cref="ArgumentNullException">
        /// Thrown if <paramref name="viewModel"/> is a null reference.
        /// </exception>
        internal WatchControlConfig(IWatchControlViewModel viewModel)
            : base()
        {
            // Every derived constructor passes its view model here first, so this check runs
            // before the derived one.
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }
            
            // Copies only the shared settings; each derived class copies its own extra state.
            Name = viewModel.Name;
            ContentId = viewModel.ContentId;
            FontFamily = viewModel.FontFamily;
            FontColor = viewModel.FontColor;
            FontSize = viewModel.FontSize;
            FontStyle = viewModel.FontStyle;
            FontWeight = viewModel.FontWeight;
        }

        /// <summary>
        /// Parameterless constructor for use by the XmlSerializer.
        /// </summary>
        protected WatchControlConfig()
        {

        }

        /// <summary>
        /// Gets or sets the content id.
        /// </summary>
        /// 
        /// <value>The content id.</value>
        [XmlAttribute]
        public string ContentId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// 
        /// <value>The name.</value>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the font family.
        /// </summary>
        /// 
        /// <value>The font family.</value>
        [XmlIgnore]
        public FontFamily FontFamily { get; set; }

        /// <summary>
        /// Gets or sets the font family as a string.
        /// </summary>
        /// 
        /// <value>The font family.</value>
        [XmlAttribute("FontFamilyName")]
        public string FontFamilyAsString
        {
            // Saved as the family's string form so the converter can read it back; a null
            // FontFamily throws here on save.
            get { return FontFamily.ToString(); }
            // Uses a shared static converter; an unparsable name makes the converter throw during
            // load.
            set { FontFamily = (FontFamily)s_fontFamilyConverter.ConvertFromString(value); }
        }

        /// <summary>
        /// Gets or sets the font colour.
        /// </summary>
        /// 
        /// <value>The font colour.</value>
        [XmlAttribute]
        public string FontColor { get; set; }

        /// <summary>
        /// Gets or sets the size of the font.
        /// </summary>
        /// 
        /// <value>The size of the font.</value>
        [XmlAttribute]
        public double FontSize { get; set; }

        /// <summary>
        /// Gets or sets the style of the font.
        /// </summary>
        /// 
        /// <value>The style of the font.</value>
        [XmlIgnore]
        public FontStyle FontStyle { get; set; }

        /// <summary>
        /// Gets or sets the style of the font, as a string.
        /// </summary>
        /// 
        /// <value>The style of the font.</value>
        [XmlAttribute("FontStyle")]
        public string FontStyleAsString
        {
            // Saved as the style name (for example Italic), which FontStyleConverter accepts on
            // load.
            get { return FontStyle.ToString(); }
            // An unknown style name makes the converter throw, failing the load.
            set { FontStyle = (FontStyle)s_fontStyleConverter.ConvertFromString(value); }
        }

        /// <summary>
        /// Gets or sets the weight of the font.
        /// </summary>
        /// 
        /// <value>The font weight.</value>
        [XmlIgnore]
        public FontWeight FontWeight { get; set; }

        /// <summary>
        /// Gets or sets the weight of the font, as a string.
        /// </summary>
        /// 
        /// <value>The font weight.</value>
        [XmlAttribute("FontWeight")]
        public string FontWeightAsString
        {
            // Saved as the weight name (for example Bold), which FontWeightConverter accepts on
            // load.
            get { return FontWeight.ToString(); }
            // An unknown weight name makes the converter throw, failing the load.
            set { FontWeight = (FontWeight)s_fontWeightConverter.ConvertFromString(value); }
        }
    }
}
