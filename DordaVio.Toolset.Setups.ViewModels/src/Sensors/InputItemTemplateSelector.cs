using System;
using System.Windows;
using System.Windows.Controls;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.ViewModels.Sensors
{
    /// <summary>
    /// Implements a <see cref="DataTemplateSelector"/> for <see cref="Input"/> elements.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public class InputItemTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets the <see cref="DataTemplate"/> applied to <see cref="AnalogVoltageInput"/> instances.
        /// </summary>
        public DataTemplate AnalogVoltageInputTemplate { get; set; }

        /// <summary>
        /// Gets the <see cref="DataTemplate"/> applied to <see cref="DigitalInput"/> instances.
        /// </summary>
        public DataTemplate DigitalInputTemplate { get; set; }

        /// <summary>
        /// Gets the <see cref="DataTemplate"/> applied to <see cref="ThermocoupleInput"/> instances.
        /// </summary>
        public DataTemplate ThermocoupleInputTemplate { get; set; }

        /// <summary>
        /// Gets the <see cref="DataTemplate"/> applied to <see cref="LoadCellInput"/> instances.
        /// </summary>
        public DataTemplate LoadCellInputTemplate { get; set; }

        /// <inheritdoc/>
        public override DataTemplate SelectTemplate( Object item, DependencyObject container )
        {
            DataTemplate selectedTemplate = null;

            // A null item yields a null template, which leaves WPF to its default presentation.
            if ( item != null )
            {
                if ( item is AnalogVoltageInput )
                {
                    selectedTemplate = AnalogVoltageInputTemplate;
                }
                else if ( item is DigitalInput )
                {
                    selectedTemplate = DigitalInputTemplate;
                }
                else if ( item is ThermocoupleInput )
                {
                    selectedTemplate = ThermocoupleInputTemplate;
                }
                else if ( item is LoadCellInput )
                {
                    selectedTemplate = LoadCellInputTemplate;
                }
                else
                {
                    // Unlike the sensor selector, an input of an unlisted type throws, so each new
                    // Input subclass must be added here.
                    throw new NotSupportedException( );
                }
            }

            return selectedTemplate;
        }
    }
}
