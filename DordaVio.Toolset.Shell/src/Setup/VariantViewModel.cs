using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Shell.Setup
{

    /// <summary>
    /// Display wrapper for one variant token. A null token stands for the null variant.
    /// </summary>
    public sealed class VariantViewModel
    {
        #region Constructors

        /// <summary>
        /// Construct a VariantViewModel object
        /// </summary>
        /// <param name="token">The token this view model represents.</param>
        /// <param name="isCurrent">Whether the token is currently the token in use.</param>
        internal VariantViewModel(CapabilitiesTokenPackage token, bool isCurrent)
        {
            Variant = token;
            IsCurrent = isCurrent;
        }

        #endregion Constructors



        #region Properties

        public CapabilitiesTokenPackage Variant { get; private set; }

        public string Name => Variant == null ? VariantPackage.NullVariantName : Variant.VariantName;

        public bool IsCurrent { get; private set; }

        public bool IsNullVariant => Variant == null;

        public string Version => Variant == null ? string.Empty : Variant.VariantVersion.ToString(2);

        #endregion Properties
    }
}
