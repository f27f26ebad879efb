using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using DordaVio.Toolset.Shell.Watch.ViewModel;
using DordaVio.Toolset.Shell.Watch.Config;
using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
    /// <summary>
    /// Abstract view model for view model controls.
    /// </summary>
    abstract class WatchControlViewModel : DisposableNotifyPropertyChangedBase, IWatchControlViewModel
    {
        #region Constructors

        /// <summary>
        /// Constructs a view model control.
        /// </summary>
        /// <param name="context">The context of the watch</param>
        /// <param name="page">The page containing the view model</param>
        protected WatchControlViewModel(WatchSectionContext context, IWatchPageViewModel page)
        {
            // Defaults are loaded first so every font field has a value even on the plain
            // constructor. This needs Application.Current and its resources to be available when
            // the panel is built.
            InitializeFontAttributes();
            Context = context;
            Page = page;
            ContentId = Guid.NewGuid().ToString();
            // The command must exist before UpdateCommands, which dereferences it.
            m_showSettingsCommand = new ParameterlessCommand(ShowSettings);
            UpdateCommands();
        }

        /// <summary>
        /// Constructs a view model control from a configuration.
        /// </summary>
        /// <param name="context">The context of the watch</param>
        /// <param name="page">The page containing the view model</param>
        /// <param name="config">The configuration to construct from.</param>
        protected WatchControlViewModel(WatchSectionContext context, IWatchPageViewModel page, WatchControlConfig config) : this(context, page)
        {
            // These checks run only after the chained constructor has finished, which never
            // dereferences context or page.
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // This overwrites the GUID made by the chained constructor with the configured ID. A
            // null or empty configured ID gets a fresh GUID instead.
            ContentId = config.ContentId;
            if (string.IsNullOrEmpty(ContentId))
            {
                ContentId = Guid.NewGuid().ToString();
            }

            // Fields are written directly rather than through the setters, so loading a config
            // triggers no Save, PropertyChanged or FontChanged.
            m_name = config.Name;
            m_fontFamily = config.FontFamily;
            m_fontColor = config.FontColor;
            m_fontSize = config.FontSize;
            m_fontStyle = config.FontStyle;
            m_fontWeight = config.FontWeight;

            // A missing family or color, or a size of 0, resets all five font attributes to
            // defaults. This discards the configured style and weight too.
            if (m_fontFamily == null || m_fontColor == null || m_fontSize == 0)
            {
                InitializeFontAttributes();
                return;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets whether the control is visible
        /// </summary>
        public abstract bool IsVisible { get; set; }

        /// <summary>
        /// Gets the short display name for this control.
        /// </summary>
        public abstract string ControlShortName { get; }

        /// <summary>
        /// Creates the control to display within the UI.
        /// </summary>
        /// <returns>An instance of a control to display.</returns>
        public abstract Control CreateControl();

        /// <summary>
        /// Creates the settings control for the UI.
        /// </summary>
        /// <returns>An instance to display the settings.</returns>
        public abstract Control CreateSettingsControl();

        /// <summary>
        /// Creates a watch config instance for this control.
        /// </summary>
        /// <returns>A watch configuration.</returns>
        public abstract WatchControlConfig CreateConfig();

        /// <summary>
        /// Gets the context of the watch.
        /// </summary>
        public WatchSectionContext Context { get; private set; }

        /// <summary>
        /// The view model that contains this view model (if any).
        /// </summary>
        public IWatchPageViewModel Page { get; private set; }

        /// <summary>
        /// Raised when the name has changed.
        /// </summary>
        public event EventHandler NameChanged;

        #endregion

        #region IWatchControlViewModel Properties implementation

        private string m_name;

        /// <summary>
        /// Gets the name of the panel (that is displayed).
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set
            {
                // Save and the notifications run only when Set reports a change, so assigning the
                // same name saves nothing.
                if (Set(new PropertyChangedEventArgs("Name"), ref m_name, value))
                {
                    // The config is saved before NameChanged listeners run.
                    Save();

                    OnNameChanged();
                }
            }
        }

        private void OnNameChanged()
        {
            // TabName is derived from Name, so it must be re-announced whenever Name changes.
            OnPropertyChanged(new PropertyChangedEventArgs("TabName"));
            if (NameChanged != null)
            {
                NameChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets the name of the tab (this should never return a null or empty string).
        /// </summary>
        public string TabName
        {
            get
            {
                // A null or empty Name falls back to ControlShortName. For example, Name "" shows
                // the short name.
                if (!string.IsNullOrEmpty(Name))
                {
                    return Name;
                }

                return ControlShortName;
            }
        }


        /// <summary>
        /// Gets the ID of this pane.
        /// </summary>
        public string ContentId { get; private set; }

        private bool m_isSelected;

        /// <summary>
        /// Gets or sets whether the view is selected (this will activate the view).
        /// </summary>
        public bool IsSelected
        {
            get { return m_isSelected; }
            // Selection changes are not persisted; unlike the other setters, there is no Save
            // here.
            set { Set(new PropertyChangedEventArgs("IsSelected"), ref m_isSelected, value); }
        }

        /// <summary>
        /// Gets the command that will display the "settings" for this control.
        /// </summary>
        public ICommand ShowSettingsCommand
        {
            get { return m_showSettingsCommand; }
        }

        private static bool CanShowSettings
        {
            get { return true; }
        }

        private void ShowSettings()
        {
            if (!CanShowSettings)
            {
                return;
            }

            // Save runs after Page.ShowSettings returns, so settings edited there are persisted.
            Page.ShowSettings(this);

            Save();
        }


        #endregion

        #region Font Properties

        private FontFamily m_fontFamily;

        /// <summary>
        /// Gets or sets the FontFamily.
        /// </summary>
        public FontFamily FontFamily
        {
            get { return m_fontFamily; }
            set
            {
                // The font setters all follow the same order: persist first, then raise
                // FontChanged for listeners.
                if (Set(new PropertyChangedEventArgs("FontFamily"), ref m_fontFamily, value))
                {
                    Save();

                    OnFontAttributesChanged();
                }
            }
        }

        private string m_fontColor;

        /// <summary>
        /// Gets or sets the FontColor.
        /// </summary>
        public string FontColor
        {
            get { return m_fontColor; }
            set
            {
                if (Set(new PropertyChangedEventArgs("FontColor"), ref m_fontColor, value))
                {
                    Save();

                    OnFontAttributesChanged();
                }
            }
        }

        private double m_fontSize;

        /// <summary>
        /// Gets or sets the FontSize.
        /// </summary>
        public double FontSize
        {
            get { return m_fontSize; }
            set
            {
                if (Set(new PropertyChangedEventArgs("FontSize"), ref m_fontSize, value))
                {
                    Save();

                    OnFontAttributesChanged();
                }
            }
        }

        private FontStyle m_fontStyle;

        /// <summary>
        /// Gets or sets the FontStyle.
        /// </summary>
        public FontStyle FontStyle
        {
            get { return m_fontStyle; }
            set
            {
                if (Set(new PropertyChangedEventArgs("FontStyle"), ref m_fontStyle, value))
                {
                    Save();

                    OnFontAttributesChanged();
                }
            }
        }

        private FontWeight m_fontWeight;

        /// <summary>
        /// Gets or sets the FontWeight.
        /// </summary>
        public FontWeight FontWeight
        {
            get { return m_fontWeight; }
            set
            {
                if (Set(new PropertyChangedEventArgs("FontWeight"), ref m_fontWeight, value))
                {
                    Save();

                    OnFontAttributesChanged();
                }
            }
        }


        private void OnFontAttributesChanged()
        {
            if (FontChanged != null)
            {
                FontChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raised when the font attributes have changed.
        /// </summary>
        public event EventHandler FontChanged;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Disposes of the view model.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Save the watch configuration.
        /// </summary>
        public void Save()
        {
            // With no Context, nothing is saved, including the layout. Page is not null-checked
            // here; only the config constructor checks it.
            if (Context != null)
            {
                // The page layout is updated and saved before the watch configuration is saved.
                Page.UpdateAndSaveLayout();
                Context.SaveConfiguration();
            }
        }


        #endregion

        #region Private Methods

        // Readonly command members.
        private readonly ParameterlessCommand m_showSettingsCommand;

        private void UpdateCommands()
        {
            // The command's disabled state is set once, from CanShowSettings, at construction.
            m_showSettingsCommand.IsExecuteDisabled = !CanShowSettings;
        }

        /// <summary>
        /// Initializes Font Attributes to defaults
        /// </summary>
        private void InitializeFontAttributes()
        {
            // FindResource throws if a key is missing. The casts throw if a resource has a
            // different type.
            m_fontFamily = (FontFamily)Application.Current.FindResource("DefaultFontFamily");
            SolidColorBrush fontColor = (SolidColorBrush)Application.Current.FindResource("ForegroundBrush");
            // The color is stored as the brush's string form, an ARGB hex value such as
            // "#FF000000", because FontColor is a string.
            m_fontColor = fontColor.ToString();
            // The DefaultFontSize resource must be a double, or this unboxing cast fails.
            m_fontSize = (double)Application.Current.FindResource("DefaultFontSize");
            m_fontStyle = FontStyles.Normal;
            m_fontWeight = FontWeights.Normal;
        }

        #endregion
    }
}
