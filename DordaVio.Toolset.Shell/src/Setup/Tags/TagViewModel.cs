using System;
using System.Windows.Media;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Setup.Tags
{
    /// <summary>
    /// View model for Tag data that wraps a <see cref="Color"/> object.
    /// </summary>
    public sealed class TagViewModel : DisposableNotifyPropertyChangedBase
    {
        #region Constructors.

        /// <summary>
        /// Construct the view model with the color stored in the given color cache for the tag.
        /// </summary>
        /// <param name="tag">The tag that this view model describes.</param>
        /// <param name="colorCache">The color cache that stores user defined colors.</param>
        public TagViewModel(string tag, ITagColorCache colorCache)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                throw new ArgumentNullException("tag");
            }

            if (colorCache == null)
            {
                throw new ArgumentNullException("colorCache");
            }

            Tag = tag;
            m_colorCache = colorCache;
            m_color = m_colorCache.GetColor(tag);
            // Detached in Dispose, because the cache outlives this view model and would otherwise
            // keep it alive.
            m_colorCache.ColorChanged += m_colorCache_ColorChanged;
        }

        #endregion Constructors.



        #region Dispose.

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_colorCache.ColorChanged -= m_colorCache_ColorChanged;
            }
        }

        #endregion Dispose.



        #region Fields.

        private readonly ITagColorCache m_colorCache;

        private Color m_color;

        #endregion Fields.



        #region Properties.

        /// <summary>
        /// The tag that this color is associated with.
        /// </summary>
        public string Tag { get; }

        /// <summary>
        /// Get or set the color of this view model.
        /// </summary>
        public Color Color
        {
            get => m_color;
            // Changing the color here does not write it to the cache. SaveColorToCache does that.
            set
            {
                if (m_color != value)
                {
                    m_color = value;
                    OnPropertyChanged("Color");
                }
            }
        }

        #endregion Properties.



        #region Methods.

        public void SaveColorToCache()
        {
            m_colorCache.SetColor(Tag, Color);
        }

        private void m_colorCache_ColorChanged(object sender, string changedTag)
        {
            // The cache event fires for every tag, so only changes to this view model's own tag
            // are applied.
            if (string.Equals(Tag, changedTag))
            {
                Color = m_colorCache.GetColor(Tag);
            }
        }

        #endregion Methods.
    }
}
