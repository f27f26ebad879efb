namespace DordaVio.Toolset.Telemetry.Service.DecodeEngines
{
    /// <summary>
    /// Enumerates the states of a radio decode engine.
    /// </summary>
    public enum DecodeEngineStatus
    {
        /// <summary>
        /// Disabled is the first member, so it is the default value of an unassigned field.
        /// </summary>
        Disabled,
        Inactive,
        Active,
        Warning,
        Error,
        FatalError
    }
}
