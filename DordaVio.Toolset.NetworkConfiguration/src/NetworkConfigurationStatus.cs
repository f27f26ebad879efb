namespace DordaVio.Toolset.NetworkConfiguration
{
    /// <summary>
    /// Status code describing the success or failure of the Network Configuration process
    /// with regards to making the requested changes to the networks on this system.
    /// </summary>
    public enum NetworkConfigurationStatus
    {
        /// <summary>
        /// The network changes were successfully carried out.
        /// </summary>
        Success = 0,

        /// <summary>
        /// Returned when the host process cannot launch the Network Configuration process with administrative 
        /// rights, eg. when running on Vista and the user has not allowed the elevation, or when running on XP
        /// with an account that does not meet the "Run as administrator" criteria.
        /// </summary>
        ErrorRequiresAdministrator = 1,

        /// <summary>
        /// Returned when a general error has occured, this is mostly a leftover of the program before these 
        /// error conditions were more clearly defined.
        /// </summary>
        ErrorGeneral = 2,

        /// <summary>
        /// Returned when the host process has not told the Network Configuration process about the 
        /// named pipe connections or when the command line has too many or too few parameters.
        /// </summary>
        InvalidCommandLine = 3,

        /// <summary>
        /// Returned when the host process and the Network Configuration process fail to open a named pipe
        /// connection with one another.
        /// </summary>
        PipeError = 4,

        /// <summary>
        /// Returned when the Network Configuration process has crashed in an uncontrolled way through unhandled exceptions or ANSI fail fast errors.
        /// </summary>
        ErrorCrash = 5,

        /// <summary>
        /// The Network Configuration process cannot be started.
        /// </summary>
        FailedToStart = 6,

        /// <summary>
        /// Pending status - the Network Configuration process has neither failed or succeeded yet
        /// however it has not died or crashed either.
        /// </summary>
        Pending = 7,

        /// <summary>
        /// The commands passed to netsh worked, but the resultant configuration was not correct.  An example
        /// of this is that static force dns or wins had no effect because he wrong security level was used to start 
        /// the Network Configuration process.
        /// </summary>
        DidNotMatch = 8,
    }
}
