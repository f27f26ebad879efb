using System.Runtime.Serialization;
using System.Windows.Media;

namespace DordaVio.Toolset.PropertyDatabases
{
    /// <summary>
    /// Encapsulates unit, physical quantity and display range information about a channel.
    /// </summary>
    public interface IChannelDisplayInformation : ISerializable
    {
        #region Properties

        /// <summary>
        /// Gets the unit of the channel.
        /// </summary>
        Unit Unit { get; }

        /// <summary>
        /// Gets a value indicating whether the channel will automatically select a default minimum and maximum.
        /// </summary>
        bool AutoScale { get; }

        /// <summary>
        /// Gets the default minimum value that should be display range controls.
        /// </summary>
        double DisplayMinimum { get; }

        /// <summary>
        /// Gets the default maximum value that should be used when displaying range controls.
        /// </summary>
        double DisplayMaximum { get; }

        /// <summary>
        /// Gets the default color that should be used when displaying the channel.
        /// </summary>
        Color Color { get; }

        /// <summary>
        /// Gets the default number of decimal places to display the channel.
        /// </summary>
        int DecimalPlaces { get; }

        /// <summary>
        /// Specifies that the channel defines alarms.
        /// </summary>
        bool AlarmEnabled { get; }

        /// <summary>
        /// Gets the minimum setting needed to generate an alarm.
        /// </summary>
        double AlarmMinimum { get; }

        /// <summary>
        /// Gets the maximum setting needed to generate an alarm.
        /// </summary>
        double AlarmMaximum { get; }

        /// <summary>
        /// Gets a value indicating that this channel is a diagnostic (which indicates it is engineering data).
        /// </summary>
        bool IsDiagnostic { get; }
		
		/// <summary>
		/// Gets a value indicating if the channel should be excluded from user lists.
		/// </summary>
		bool IsHidden { get; }
        #endregion
    }
}
