using DordaVio.Toolset.RemovableStorage;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace DordaVio.Toolset.Shell.Offload {
    /// <summary>
    /// View model for listing and modifying the <see cref="DeviceConfiguration"/>s of each
    /// <see cref="FileSystem"/> to be offloaded.
    /// </summary>
    public class DeviceConfigurationViewModel : NotifyPropertyChangedBase {
        /// <summary>
        /// The event args are cached once per property so raising change notifications allocates
        /// nothing.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_fixedVisibilityChanged = new PropertyChangedEventArgs( nameof( FixedStorageVisibility ) );
        private static readonly PropertyChangedEventArgs s_percentageVisibilityChanged = new PropertyChangedEventArgs( nameof( PercentageStorageVisibility ) );
        private static readonly PropertyChangedEventArgs s_allocatedStorageVisibilityChanged = new PropertyChangedEventArgs( nameof( AllocatedStorageVisibility ) );

        private Visibility m_fixedStorageVisibility;
        private Visibility m_percentageStorageVisibility;
        private Visibility m_allocatedStorageVisibility;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceConfigurationViewModel"/> class.
        /// </summary>
        /// <param name="configureRluVM">View model of the
        /// <see cref="ConfigureRluViewModel"/>.</param>
        /// <param name="configuration">The <see cref="DordaVio.Toolset.RemovableStorage.DeviceConfiguration"/> that this view model is
        /// displaying.</param>
        public DeviceConfigurationViewModel( ConfigureRluViewModel configureRluVM, DeviceConfiguration configuration ) {
            ConfigureRluVM = configureRluVM;
            Configuration = configuration;

            // The handlers are attached before the initial visibility update so later allocation
            // changes keep the view in step.
            Configuration.DeviceNameChanged += Configuration_DeviceNameChanged;
            Configuration.StorageAllocationTypeChanged += Configuration_StorageAllocationTypeChanged;
            DeviceTypes = CapabilitiesTokenCache.Instance.GetDeviceTypes();

            // Visibilities must be set before the view binds; the fields default to Visible, so
            // without this call every storage field would start out shown.
            UpdateAllocationVisibilities();
            // Selecting a variant is disabled until a device name exists; a device with no name
            // has no variants to choose from.
            SelectVariantCommand = new ParameterlessCommand( OnSelectVariantCommand )
            {
                IsExecuteDisabled = string.IsNullOrEmpty(Configuration.DeviceName),
            };
        }

        /// <summary>
        /// The underlying <see cref="DordaVio.Toolset.RemovableStorage.DeviceConfiguration"/> that this view model is displaying.
        /// </summary>
        public DeviceConfiguration Configuration { get; private set; }

        /// <summary>
        /// A name change immediately opens the variant dialog so the user picks a variant for the
        /// new device, and from then on the command stays enabled.
        /// </summary>
        private void Configuration_DeviceNameChanged( object sender, System.EventArgs e ) {
            OnSelectVariantCommand();
            SelectVariantCommand.IsExecuteDisabled = false;
        }

        private void Configuration_StorageAllocationTypeChanged( object sender, System.EventArgs e ) {
            UpdateAllocationVisibilities();
        }

        /// <summary>
        /// Collection of the names of all of the types devices.
        /// </summary>
        public IEnumerable<string> DeviceTypes { get; private set; }

        /// <summary>
        /// The visibility for the <see cref="E:StorageAllocationType.Fixed"/> and
        /// <see cref="E:StorageAllocationType.Auto"/>.
        /// </summary>
        public Visibility FixedStorageVisibility {
            get { return m_fixedStorageVisibility; }
            private set {
                if ( m_fixedStorageVisibility != value ) {
                    m_fixedStorageVisibility = value;
                    OnPropertyChanged( s_fixedVisibilityChanged );
                }
            }
        }

        /// <summary>
        /// The visibility for the <see cref="E:StorageAllocationType.Percentage"/>.
        /// </summary>
        public Visibility PercentageStorageVisibility {
            get { return m_percentageStorageVisibility; }
            private set {
                if ( m_percentageStorageVisibility != value ) {
                    m_percentageStorageVisibility = value;
                    OnPropertyChanged( s_percentageVisibilityChanged );
                }
            }
        }

        /// <summary>
        /// The visibility for the <see cref="E:StorageAllocationType.Auto"/> and
        /// <see cref="E:StorageAllocationType.Percentage"/>.
        /// </summary>
        public Visibility AllocatedStorageVisibility {
            get { return m_allocatedStorageVisibility; }
            private set {
                if ( m_allocatedStorageVisibility != value ) {
                    m_allocatedStorageVisibility = value;
                    OnPropertyChanged( s_allocatedStorageVisibilityChanged );
                }
            }
        }

        /// <summary>
        /// View model of the <see cref="ConfigureRluViewModel"/>.
        /// </summary>
        public ConfigureRluViewModel ConfigureRluVM { get; private set; }

        /// <summary>
        /// Command to display a user interface for selecting the variant to use for this
        /// <see cref="FileSystem"/>.
        /// </summary>
        public ParameterlessCommand SelectVariantCommand { get; private set; }

        /// <summary>
        /// Shows a modal dialog owned by the main window, so the call blocks until the dialog
        /// closes.
        /// </summary>
        private void OnSelectVariantCommand() {
            Window window = new Setup.ChangeVariantWindow( new ChangeVariantViewModel( Configuration ) )
            {
                Owner = Application.Current.MainWindow,
                Title = OffloadResources.Title_ChooseVariant,
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Auto shows only the allocated field, Fixed shows only the fixed field, and
        /// Percentage shows the percentage and allocated fields. Each setter raises a change only
        /// when the value differs.
        /// </summary>
        private void UpdateAllocationVisibilities() {
            switch ( Configuration.StorageAllocationType ) {
                case StorageAllocationType.Auto: {
                    FixedStorageVisibility = Visibility.Collapsed;
                    PercentageStorageVisibility = Visibility.Collapsed;
                    AllocatedStorageVisibility = Visibility.Visible;
                    break;
                }
                case StorageAllocationType.Fixed: {
                    FixedStorageVisibility = Visibility.Visible;
                    PercentageStorageVisibility = Visibility.Collapsed;
                    AllocatedStorageVisibility = Visibility.Collapsed;
                    break;
                }
                case StorageAllocationType.Percentage: {
                    FixedStorageVisibility = Visibility.Collapsed;
                    PercentageStorageVisibility = Visibility.Visible;
                    AllocatedStorageVisibility = Visibility.Visible;
                    break;
                }
                // A new allocation type must be given a case here, or both construction and the
                // change handler will throw.
                default: {
                    throw new UnexpectedEnumValueException();
                }
            }
        }
    }
}
