/*
 * Drives the choice of a variant for one setup file on disk. It feeds the base view model with the
 * file's current variant name and version, and with the cached capabilities tokens for the device.
 * UpdateCanExecute enables or disables the change command from the selected item and sets a
 * matching tooltip, raising ChangeTooltipChanged only when the text really changes. Change and
 * remove requests rewrite the setup file, but both first refuse with an error box when the file is
 * read-only.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using System.Windows.Input;

    using Xceed.Wpf.Toolkit;

    using DordaVio.Toolset.Setups;

    public sealed class ChangeVariantViewModel : BaseChangeVariantViewModel
    {
        private readonly string            m_setupFile;
        private readonly string            m_deviceName;
        private          string            m_changeTooltip;

        public ChangeVariantViewModel(string setupFile, string deviceName)
        {
            if (deviceName == null)
            {
                throw new ArgumentNullException("deviceName");
            }

            m_setupFile  = setupFile;
            // Strips surrounding brackets, so "[Pump01]" becomes "Pump01", before the name is used
            // to look up capabilities tokens. TrimStart and TrimEnd remove every repeated bracket
            // at their end.
            m_deviceName = deviceName.TrimStart('[').TrimEnd(']');

            // Runs after both fields are set, so any overridden member it reaches, such as
            // CapabilitiesTokens, already sees the file and the device name.
            this.UpdateVariants();
        }

        public string ChangeTooltip
        {
            get { return m_changeTooltip; }

            private set
            {
                // Skips the event when the text is unchanged, so listeners only hear real changes.
                if (m_changeTooltip != value)
                {
                    m_changeTooltip = value;

                    this.OnChangeTooltipChanged(EventArgs.Empty);
                }
            }
        }

        public event EventHandler ChangeTooltipChanged;

        private void OnChangeTooltipChanged(EventArgs args)
        {
            this.ChangeTooltipChanged?.Invoke(this, args);
        }

        protected override string CurrentVariantName
        {
            get
            {
                // Reads the variant name and version from the file on every access. The version
                // output is discarded here, and the name is discarded in CurrentVariantVersion.
                Version variantVersion;

                return SetupPackage.GetVariantNameAndVersion(m_setupFile, out variantVersion);
            }
        }

        protected override Version CurrentVariantVersion
        {
            get
            {
                Version variantVersion;

                SetupPackage.GetVariantNameAndVersion(m_setupFile, out variantVersion);

                return variantVersion;
            }
        }

        protected override IEnumerable<CapabilitiesTokenPackage> CapabilitiesTokens
        {
            get { return CapabilitiesTokenCache.Instance.GetVariants(m_deviceName); }
        }

        protected override void OnRemoveVariant()
        {
            // Writes only when the file is not read-only. Otherwise an error box is shown, with
            // the arrow cursor forced while it is open.
            if (!new FileInfo(m_setupFile).IsReadOnly)
            {
                m_setupFile.RemoveVariant();
            }
            else
            {
                using (new OverrideCursor(Cursors.Arrow))
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, SetupResources.ChangeVariantViewModel_SetupIsReadOnly, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        protected override void OnChangeVariant(Setups.CapabilitiesTokenPackage variant)
        {
            if (!new FileInfo(m_setupFile).IsReadOnly)
            {
                using (new OverrideCursor(Cursors.Wait))
                {
                    // First tries a licensed change. If ChangeVariant returns false, the variant
                    // is applied with ChangeVariantWithoutLicense instead, all under a wait
                    // cursor.
                    if (! m_setupFile.ChangeVariant(variant))
                    {
                        m_setupFile.ChangeVariantWithoutLicense(variant);
                    }
                }
            }
            else
            {
                using (new OverrideCursor(Cursors.Arrow))
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, SetupResources.ChangeVariantViewModel_SetupIsReadOnly, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        protected override void UpdateCanExecute()
        {
            VariantViewModel variant = Variants.CurrentItem as VariantViewModel;

            if (variant == null)
            {
                ChangeCommand.IsExecuteDisabled = true;

                ChangeTooltip = SetupResources.ToolTip_ChangeSetupVariant_Enabled;

                return;
            }

            if (variant.IsCurrent)
            {
                ChangeCommand.IsExecuteDisabled = true;

                ChangeTooltip = SetupResources.ToolTip_SelectADifferentVariant;

                return;
            }

            // The null variant carries no protection code, so null is passed. Any other variant
            // supplies the encrypted code read from its verified properties.
            ICollection<byte> protectionCode = variant.IsNullVariant
                                  ? null
                                  : variant.Variant.ReadVerifiedVariantProperties().EncryptedProtectionCode;

            // A direct protection-code match enables the change outright. Otherwise only an
            // upgrade or downgrade can enable it, judged from the token's names and from the
            // current and target versions. A missing token keeps the change disabled.
            if (m_setupFile.CanChangeVariant(protectionCode))
            {
                ChangeCommand.IsExecuteDisabled = false;

                ChangeTooltip = SetupResources.ToolTip_ChangeSetupVariant_Enabled;
            }
            else
            {
                var canChange = false;

                var token = variant.Variant;

                if (token != null)
                {
                    // allow upgrade or downgrade 
                    canChange = m_setupFile.CanChangeVariant(protectionCode, token.MetadataDisplayName, this.CurrentVariantName, token.VariantName, this.CurrentVariantVersion, token.VariantVersion);
                }

                ChangeCommand.IsExecuteDisabled = !canChange;

                ChangeTooltip = (canChange) ? SetupResources.ToolTip_ChangeSetupVariant_Enabled
                                            : string.Format(SetupResources.ToolTip_ChangeSetupVariant_Disabled, SetupResources.ToolTip_SetupAndLicenseProtectionCodeMismatch);
            }
        }
    }
}
