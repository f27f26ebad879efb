namespace DordaVio.Dbc
{
    /// <summary>
    /// Signal type
    /// </summary>
    public enum SignalType
    {
        /// <summary>
        /// A analog signal is a value which when graphed in an oscilloscope is a continuous wave.
        /// </summary>
        Analog,
        /// <summary>
        /// Signal is actuated by a button
        /// </summary>
        Button,
        /// <summary>
        /// Signal is being translated from another protocol
        /// </summary>
        Channel,
        /// <summary>
        /// Digital signals are pulse waves.  Oscilloscopes will show a square waveform.
        /// </summary>
        Digital,
        /// <summary>
        /// Signal is actuated by a switch
        /// </summary>
        Switch
    }
}
