namespace DordaVio.Calibration
{
    using System;

    /// <summary>
    /// An equation that <see cref="EquationParser"/> cannot parse.
    /// </summary>
    public class ParseException : Exception
    {
        public ParseException(string message, int startPos)
            : base(message)
        {
            StartPos = startPos;
        }

        /// <summary>
        /// Gets the zero-based character offset of the token at fault (the length of the equation
        /// when it ended too early).
        /// </summary>
        public int StartPos { get; private set; }
    }
}
