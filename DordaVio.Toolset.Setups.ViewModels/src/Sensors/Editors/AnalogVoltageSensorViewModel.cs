using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.Setups.ViewModels.Functions;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors.Editors
{
    /// <summary>
    /// ViewModel for editing objects of type <see cref="AnalogVoltageSensor"/>.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public class AnalogVoltageSensorViewModel : SensorRootViewModel<AnalogVoltageSensor>
    {
        /// <summary>
        /// Backing member for<see cref="FunctionViewModel "/>.
        /// </summary>
        private MathFunctionViewModelBase m_functionViewModel;

        /// <summary>
        /// Initializes a new instance of <see cref="AnalogVoltageSensorViewModel"/>.
        /// </summary>
        /// <param name="element">Underlying <see cref="SetupElement"/> for this <see cref="SensorViewModel{T}"/>.</param>
        [SuppressMessage( "Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors" )]
        public AnalogVoltageSensorViewModel( SetupElement element )
            : base( element )
        {
            // A change of function type replaces the editor view model, which keeps the editor in
            // step with the function kind on the channel.
            Sensor.SensorChannel.FunctionTypeChanged += ( sender, args ) => UpdateFunctionViewModel( );
            Sensor.SensorChannel.QuantityChanged += SensorChannel_QuantityChanged;

            // Runs after the handlers are attached so the editor exists before the first binding.
            // This is an overridable-call path in the constructor, which is why CA2214 is
            // suppressed.
            UpdateFunctionViewModel( );
        }

        /// <summary>
        /// The<see cref="MathFunctionViewModelBase"/> used to edit the current <see cref="SensorViewModel.Sensor"/>'s function element.
        /// </summary>
        public MathFunctionViewModelBase FunctionViewModel
        {
            get
            {
                return m_functionViewModel;
            }

            private set
            {
                // Reference comparison: every function-type change builds a new instance, so it
                // always raises PropertyChanged.
                if ( m_functionViewModel != value )
                {
                    m_functionViewModel = value;
                    OnPropertyChanged( s_functionViewModelPropertyChangedEventArgs );
                }
            }
        }

        /// <summary>
        /// A value indicating whether this e instance represents a sensor using a user defined type.
        /// </summary>
        public Boolean IsUserType
        {
            get
            {
                // Computed each time it is read, so it has no backing field and relies on the
                // quantity handler below to notify bindings.
                return Sensor.SensorChannel.Quantity == Quantity.User;
            }
        }

        /// <summary>
        /// Updates the current <see cref="FunctionViewModel"/> based on the the <see cref="FunctionType"/> of the
        /// current <see cref="ViewModel.Sensor"/>.
        /// </summary>
        private void UpdateFunctionViewModel( )
        {
            switch ( Sensor.SensorChannel.FunctionType )
            {
                case FunctionType.GainOffset:
                    // The "as" cast gives null when the stored function does not match the
                    // reported type; the view model receives that null as it is.
                    FunctionViewModel = new GainOffsetFunctionViewModel( Sensor.SensorChannel.Function as GainOffsetFunction );
                    break;

                case FunctionType.Coefficients:
                    FunctionViewModel = new CoefficientsFunctionViewModel( Sensor.SensorChannel.Function as CoefficientsFunction );
                    break;

                case FunctionType.UnidimensionalLookupTable:
                    FunctionViewModel = new UnidimensionalLookupTableFunctionEditorViewModel( Sensor.SensorChannel.Function as UnidimensionalLookupTableFunction );
                    break;

                default:
                    // Any function type not listed here throws, so a new FunctionType value needs
                    // a case here, or building and re-typing this editor fails.
                    throw new UnexpectedEnumValueException( "Sensor.SensorChannel.FunctionType", ( Int32 )Sensor.SensorChannel.FunctionType, typeof( FunctionType ) );
            }
        }

        /// <summary>
        /// Handler for the quantity changed event of the sensor channel.
        /// </summary>
        /// <param name="sender">Object triggering this event.</param>
        /// <param name="e">Event data.</param>
        private void SensorChannel_QuantityChanged( Object sender, EventArgs e )
        {
            OnPropertyChanged( s_isUserTypePropertyChangedEventArgs );
        }

        /// <summary>
        /// Property changed event arguments for the <see cref="FunctionViewModel"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_functionViewModelPropertyChangedEventArgs = new PropertyChangedEventArgs( nameof( FunctionViewModel ) );

        /// <summary>
        /// Property changed event arguments for the <see cref="IsUserType"/> property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isUserTypePropertyChangedEventArgs = new PropertyChangedEventArgs( nameof( IsUserType ) );
    }
}
