/*
 * Orders InputSensorPairViewModel items for display through the non-generic IComparer interface,
 * using one shared instance exposed by the static Comparer property because the constructor is
 * private. Compare ranks by Group first, then by input: pairs with an input come before pairs
 * without one. Pairs with inputs tie-break on input display name, then on input type name. Pairs
 * without inputs tie-break on sensor name, then on the sensor's runtime type name.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    /// <summary>
    /// Sorts <see cref="InputSensorPairViewModel"/>s by <see cref="InputSensorPairViewModel.Group"/>.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public class InputSensorPairViewModelUIComparer : IComparer
    {
        /// <summary>
        /// Initializes the <see cref="InputSensorPairViewModelUIComparer"/> type.
        /// </summary>
        private InputSensorPairViewModelUIComparer( )
        {
        }

        /// <summary>
        /// Gets the <see cref="InputSensorPairViewModelUIComparer"/> instance associated with this type.
        /// </summary>
        public static IComparer Comparer
        {
            get
            {
                return s_comparer;
            }
        }

        /// <inheritdoc/>
        public Int32 Compare( Object x, Object y )
        {
            // The as casts turn objects of any other type into null, so they are ranked like null
            // items.
            var first = x as InputSensorPairViewModel;
            var second = y as InputSensorPairViewModel;

            Int32 result;
            // Same reference, including both null, gives 0, so the next two branches only meet
            // exactly one null side.
            if ( Object.ReferenceEquals( first, second ) )
            {
                result = 0;
            }
            else if ( first == null )
            {
                // A null first item sorts before any pair.
                result = -1;
            }
            else if ( second == null )
            {
                result = 1;
            }
            else
            {
                result = NaturalStringComparer.Instance.Compare( first.Group, second.Group );
                if ( result == 0 )
                {
                    // Example: first has an input and second has none, so the result is -1 and
                    // first is listed earlier.
                    if ( first.Input != null )
                    {
                        if ( second.Input != null )
                        {
                            result = NaturalStringComparer.Instance.Compare( first.Input.DisplayName, second.Input.DisplayName );
                            // An ordinal type-name comparison keeps different input kinds with the
                            // same display name from comparing equal.
                            if ( result == 0 )
                            {
                                // same displays
                                result = StringComparer.Ordinal.Compare( first.Input.TypeName, second.Input.TypeName );
                            }
                        }
                        else
                        {
                            // first has an input, second has not
                            result = -1;
                        }
                    }
                    else if ( second.Input != null )
                    {
                        // first has no input, second has
                        result = 1;
                    }
                    else
                    {
                        // neither has an input
                        result = NaturalStringComparer.Instance.Compare( first.Sensor.Name, second.Sensor.Name );

                        // Sensors with equal names are separated by their full runtime type name,
                        // compared ordinally.
                        if ( result == 0 )
                        {
                            // same names
                            result = StringComparer.Ordinal.Compare( first.Sensor.GetType( ).ToString( ), second.Sensor.GetType( ).ToString( ) );
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Singleton <see cref="InputSensorPairViewModelUIComparer"/> instance.
        /// </summary>
        private static readonly InputSensorPairViewModelUIComparer s_comparer = new InputSensorPairViewModelUIComparer( );
    }
}
