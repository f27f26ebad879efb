namespace DordaVio.Toolset.PropertyDatabases
{
    /// <summary>
    /// Enumerates the properties that are symbol (such as channels or diagnostics)
    /// and can be defined.
    /// </summary>
    public enum ChannelDisplayProperty
    {
        /// <summary>
        /// Each member matches a property of the same name on IChannelDisplayInformation.
        /// </summary>
        Unit,
        AutoScale,
        DisplayMinimum,
        DisplayMaximum,
        Color,
        DecimalPlaces,
        AlarmEnabled,
        AlarmMinimum,
        AlarmMaximum,
        IsDiagnostic
    }
}
