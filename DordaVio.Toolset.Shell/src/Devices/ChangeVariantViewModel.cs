using System;
using System.Collections.Generic;
using DordaVio.Toolset.Ethernet;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Shell.Setup;

namespace DordaVio.Toolset.Shell.Devices
{
    /// <summary>
    /// Picks the variant (capabilities token) a device runs, or none: the choice is set on the device and sent to it
    /// as a pending variant change.
    /// </summary>
    public sealed class ChangeVariantViewModel : BaseChangeVariantViewModel
    {
        private readonly EthernetDevice m_device;

        public ChangeVariantViewModel(EthernetDevice device)
        {
            m_device = device ?? throw new ArgumentNullException(nameof(device));

            this.UpdateVariants();
        }

        protected override string CurrentVariantName
        {
            get { return m_device.Variant; }
        }

        protected override Version CurrentVariantVersion
        {
            get { return m_device.VariantVersion; }
        }

        protected override IEnumerable<CapabilitiesTokenPackage> CapabilitiesTokens
        {
            get { return CapabilitiesTokenCache.Instance.GetVariants(m_device.Key.MetadataName); }
        }

        protected override void OnRemoveVariant()
        {
            m_device.RemoveVariant();
        }

        protected override void OnChangeVariant(CapabilitiesTokenPackage variant)
        {
            m_device.SetVariant(variant);
        }

        /// <summary>
        /// Any variant other than the device's current one can be chosen.
        /// </summary>
        protected override void UpdateCanExecute()
        {
            var variant = Variants.CurrentItem as VariantViewModel;
            ChangeCommand.IsExecuteDisabled = variant == null || variant.IsCurrent;
        }
    }
}
