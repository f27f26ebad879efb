using DordaVio.Toolset.Offload;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// Holds an outing together with the offload options it applies to.
    /// </summary>
    public sealed class OutingPropertiesViewModel
    {
        public OutingPropertiesViewModel(DordaVio.Toolset.Offload.IOuting outing, DordaVio.Toolset.Offload.OffloadOptions offloadOptions)
        {
            // Neither argument is checked, so either property can be null.
            Outing = outing;
            OffloadOptions = offloadOptions;
        }

        /// <summary>
        /// Gets the outing.
        /// </summary>
        public DordaVio.Toolset.Offload.IOuting Outing
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the offload options.
        /// </summary>
        public DordaVio.Toolset.Offload.OffloadOptions OffloadOptions
        {
            get;
            private set;
        }
    }
}
