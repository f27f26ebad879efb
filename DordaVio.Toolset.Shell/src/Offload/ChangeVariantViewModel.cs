using System;
using System.Collections.Generic;
using DordaVio.Toolset.RemovableStorage;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Shell.Setup;

namespace DordaVio.Toolset.Shell.Offload
{
    /// <summary>
    /// Picks the variant (capabilities token) the device of a removable storage configuration logs with, or none.
    /// </summary>
    public sealed class ChangeVariantViewModel : BaseChangeVariantViewModel
    {
        private readonly DeviceConfiguration m_configuration;

        public ChangeVariantViewModel(DeviceConfiguration configuration)
        {
            m_configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            this.UpdateVariants();
        }

        protected override string CurrentVariantName
        {
            get { return m_configuration.VariantName; }
        }

        protected override Version CurrentVariantVersion
        {
            get { return m_configuration.VariantVersion; }
        }

        protected override IEnumerable<CapabilitiesTokenPackage> CapabilitiesTokens
        {
            get { return CapabilitiesTokenCache.Instance.GetVariants(m_configuration.DeviceName); }
        }

        protected override void OnRemoveVariant()
        {
            m_configuration.SetVariant(null, null);
        }

        protected override void OnChangeVariant(CapabilitiesTokenPackage variant)
        {
            m_configuration.SetVariant(variant.VariantName, variant.VariantVersion);
        }

        /// <summary>
        /// Any variant other than the configuration's current one can be chosen.
        /// </summary>
        protected override void UpdateCanExecute()
        {
            var variant = Variants.CurrentItem as VariantViewModel;
            ChangeCommand.IsExecuteDisabled = variant == null || variant.IsCurrent;
        }
    }
}
