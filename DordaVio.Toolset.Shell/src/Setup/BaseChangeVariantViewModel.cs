namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Data;
    using Microsoft.Win32;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Shell.Properties;
    using DordaVio.Toolset.ViewModels;
    using Xceed.Wpf.Toolkit;

    public abstract class BaseChangeVariantViewModel
    {
        private readonly ObservableCollection<VariantViewModel> m_variants = new ObservableCollection<VariantViewModel>();

        private bool m_showAllVersions;

        protected BaseChangeVariantViewModel()
        {
            CancelCommand = new ParameterlessCommand(OnCancel);
            ImportCommand = new ParameterlessCommand(OnImport);
            // Starts disabled and this class never enables it, so UpdateCanExecute, run on each
            // selection change, decides when it can execute.
            ChangeCommand = new ParameterCommand<VariantViewModel>(OnChange)
                                {
                                    IsExecuteDisabled = true,
                                };

            // The default view wraps m_variants, so the Clear and Add calls in UpdateVariants show
            // through Variants, and its current item is the selection that UpdateVariants
            // restores.
            Variants = CollectionViewSource.GetDefaultView(m_variants);
            Variants.CurrentChanged += Variants_CurrentChanged;
        }

        #region Properties

        public ParameterlessCommand CancelCommand { get; private set; }

        public ParameterlessCommand ImportCommand { get; private set; }

        public ParameterCommand<VariantViewModel> ChangeCommand { get; private set; }

        public ICollectionView Variants { get; private set; }

        public bool ShowAllVersions
        {
            get
            {
                return m_showAllVersions;
            }
            set
            {
                // Only a real change raises ShowAllVersionsChanged and rebuilds the list.
                if (m_showAllVersions != value)
                {
                    m_showAllVersions = value;
                    OnShowAllVersionsChanged(EventArgs.Empty);
                    UpdateVariants();
                }
            }
        }

        protected abstract string CurrentVariantName { get; }

        protected abstract Version CurrentVariantVersion { get; }

        protected abstract IEnumerable<CapabilitiesTokenPackage> CapabilitiesTokens { get; }

        #endregion

        #region Methods

        private void OnCancel()
        {
            // Cancel set to true tells the listener the dialog closed without a change; OnChange
            // raises Close with false instead.
            OnClose(new CancelEventArgs(true));
        }

        private void OnImport()
        {
            var openDialog = new OpenFileDialog() { Filter = string.Format(CultureInfo.DefaultThreadCurrentUICulture, SetupResources.CapabilitiesTokenImportFilter, CapabilitiesTokenPackage.FileExtensionWithPeriod), FilterIndex = 0, Title = SetupResources.ImportVariantWindowTitle, Multiselect = true };
            var dialogResult = openDialog.ShowDialog();
            if (dialogResult == true)
            {
                List<string> corruptTokenFiles = new List<string>();
                // A chosen file with another extension causes a single error message, but the loop
                // below still imports the files whose extension matches.
                if (openDialog.FileNames.Any(f => !string.Equals(Path.GetExtension(f), CapabilitiesTokenPackage.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase)))
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, SetupResources.TokenFileError, SetupResources.Title_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                foreach (var fileName in openDialog.FileNames)
                {
                    if (fileName.EndsWith(CapabilitiesTokenPackage.FileExtensionWithPeriod, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using (var stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
                            {
                                // The stream is disposed as soon as the cache has read it.
                                CapabilitiesTokenCache.Instance.Add(stream);
                            }
                        }
                        catch (FileFormatException)
                        {
                            // Malformed token files are collected and reported together after the
                            // loop; a locked or unreadable file (IOException) gets its own message
                            // at once, and the loop moves on to the next file.
                            corruptTokenFiles.Add(fileName);
                        }
                        catch (IOException)
                        {
                            Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, SetupResources.TokenFileLockedError, ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }

                if (corruptTokenFiles.Any())
                {
                    StringBuilder sb = new StringBuilder(Shell.Properties.Resources.CorruptCapabilitiesTokensMessageHeader);
                    // Message layout: header, one path per line, a blank line, then the footer.
                    corruptTokenFiles.ForEach(x => sb.AppendLine(x));
                    sb.AppendLine();
                    sb.AppendLine(Shell.Properties.Resources.CorruptCapabilitiesTokensMessageFooter);

                    Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, sb.ToString(), ApplicationDetails.FullApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Rebuilds even when some files failed, so the tokens that did load appear.
                UpdateVariants();
            }
        }

        private void OnChange(VariantViewModel vm)
        {
            // The null entry stands for having no variant, so picking it removes the current one
            // instead of applying a package.
            if (vm.IsNullVariant)
            {
                OnRemoveVariant();
            }
            else
            {
                OnChangeVariant(vm.Variant);
            }

            OnClose(new CancelEventArgs(false));
        }

        protected abstract void OnRemoveVariant();

        protected abstract void OnChangeVariant(CapabilitiesTokenPackage variant);

        public event EventHandler ShowAllVersionsChanged;

        public event EventHandler<CancelEventArgs> Close;

        private void OnShowAllVersionsChanged(EventArgs e)
        {
            if (this.ShowAllVersionsChanged != null)
            {
                this.ShowAllVersionsChanged(this, e);
            }
        }

        private void OnClose(CancelEventArgs e)
        {
            if (this.Close != null)
            {
                this.Close(this, e);
            }
        }

        protected void UpdateVariants()
        {
            // Captured before Clear so the same choice can be found again among the rebuilt items.
            var currentVariant = Variants.CurrentItem as VariantViewModel;
            m_variants.Clear();
            var currentVersion = this.CurrentVariantVersion;
            var currentName = this.CurrentVariantName;

            // The null entry is always first and is marked current when no variant name is set.
            m_variants.Add(new VariantViewModel(null, string.IsNullOrEmpty(currentName)));
            var currentFound = false;
            IList<string> prepopulatedItems = new List<string>();
            // Example with ShowAllVersions off, tokens A 2.0, A 1.0, A 0.9 and B 1.0, and current
            // A 1.0: the list is null, A 2.0, A 1.0 (current), B 1.0. The current version is kept
            // even though A was already listed, and A 0.9 is skipped.
            foreach (var version in this.CapabilitiesTokens.OrderByDescending(variant => variant.VariantVersion))
            {
                // currentFound keeps a second token with the same name and version from also being
                // marked current; that duplicate falls to the next branch, where its name is
                // already listed.
                if (!currentFound && version.VariantName == currentName && version.VariantVersion == currentVersion)
                {
                    m_variants.Add(new VariantViewModel(version, true));
                    prepopulatedItems.Add(version.VariantName);
                    currentFound = true;
                }
                else if (this.ShowAllVersions || !prepopulatedItems.Contains(version.VariantName))
                {
                    m_variants.Add(new VariantViewModel(version, false));
                    prepopulatedItems.Add(version.VariantName);
                }
            }

            var found = false;
            // A previous selection is matched by being the null entry or by name and version; with
            // none, the entry flagged as current is chosen.
            if (currentVariant != null)
            {
                if (currentVariant.IsNullVariant)
                {
                    foreach (var variant in m_variants)
                    {
                        if (variant.IsNullVariant)
                        {
                            this.Variants.MoveCurrentTo(variant);
                            found = true;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (var variant in m_variants)
                    {
                        // Matching is by value because the rebuilt VariantViewModels are new
                        // objects.
                        if (variant.Name == currentVariant.Name && variant.Variant.VariantVersion == currentVariant.Variant.VariantVersion)
                        {
                            this.Variants.MoveCurrentTo(variant);
                            found = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (var variant in m_variants)
                {
                    if (variant.IsCurrent)
                    {
                        this.Variants.MoveCurrentTo(variant);
                        found = true;
                        break;
                    }
                }
            }

            // If the earlier choice is gone, for example an older version hidden after
            // ShowAllVersions was turned off, the first item, the null entry, is selected.
            if (!found)
            {
                Variants.MoveCurrentToFirst();
            }

            Variants.Refresh();
        }

        private void Variants_CurrentChanged(object sender, EventArgs e)
        {
            // Re-evaluates command state on every selection change, including those made inside
            // UpdateVariants.
            UpdateCanExecute();
        }

        protected abstract void UpdateCanExecute();

        #endregion
    }
}
