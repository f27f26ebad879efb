namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Defines the setup protocol.
    /// </summary>
    public enum SetupInfoProtocol : ushort
    {
        /// <summary>
        /// Defines the usage of the FTP protocol.
        /// </summary>
        Ftp,

        /// <summary>
        /// Defines the usage of the TFTP protocol.
        /// </summary>
        TFtp
    }
}
