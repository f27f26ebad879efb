using System;

using DordaVio.Toolset.Shell.Watch.Service;
using DordaVio.Toolset.Shell.Watch.ViewModel;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Contains the information required to deserialize a <see cref="MapControlViewModel"/> instance.
    /// </summary>
    [Serializable]
    public class MapControlConfig : WatchControlConfig
    {
        /// <summary>
        /// Maps carry only the shared name, content id and font settings; no map-specific state is
        /// stored per control.
        /// </summary>
        internal MapControlConfig(MapControlViewModel viewModel)
            : base(viewModel)
        {

        }

        /// <summary>
        /// Parameterless constructor for the XmlSerializer.
        /// </summary>
        public MapControlConfig()
        {

        }
        

        #region Overrides of WatchControlConfig

        /// <summary>
        /// Creates a view model.
        /// </summary>
        /// 
        /// <param name="context">The context.</param>
        /// <param name="page">The page.</param>
        internal override IWatchControlViewModel CreateViewModel(WatchSectionContext context, IWatchPageViewModel page)
        {
            // The track map itself is stored once in the watch configuration, not in this control
            // config.
            return new MapControlViewModel(context, page, this);
        }

        #endregion
    }
}
