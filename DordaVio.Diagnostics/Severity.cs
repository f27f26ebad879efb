namespace DordaVio.Diagnostics
{
    /// <summary>
    /// The severity of a log entry, from the most detailed (Trace) to the most severe (Critical).
    /// </summary>
    /// <remarks>
    /// The parts of the suite name the same levels by several names (older names among them);
    /// each name below is an alias of one of the seven levels, so a switch may name at most one
    /// name per level.
    /// </remarks>
    public enum Severity
    {
        Trace = 0,

        Verbose = 1,

        Debug = 2,
        Detail = Debug,
        Details = Debug,
        Detailed = Debug,
        Low = Debug,
        Slim = Debug,
        /// <summary>Routine activity: the lowest level of the CalTool journal.</summary>
        NormalActivity = Debug,

        Information = 3,
        Info = Information,
        Informational = Information,
        Notice = Information,
        Normal = Information,

        Warning = 4,
        Medium = Warning,

        Error = 5,
        High = Error,
        WarningError = Error,
        Standard = Error,

        Critical = 6,
        Fatal = Critical,
        Exception = Critical,
        /// <summary>Needs attention at once; the CalTool journal takes it as an error.</summary>
        Immediate = Critical,
    }
}
