namespace DordaVio.Toolset.NetworkConfiguration
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// The object type that handles logging for the NetworkConfiguration process.
    /// </summary>
    internal class LogStreamWriter
    {
        /// <summary>
        /// The real object to synchronise log information when writing.
        /// </summary>
        private readonly StreamWriter m_logStream;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogStreamWriter"/> class.
        /// </summary>
        /// <param name="streamWriter">The stream writer to write the log information to.</param>
        public LogStreamWriter(StreamWriter streamWriter)
        {
            this.m_logStream = streamWriter;
        }

        /// <summary>
        /// Write a log entry and synchronously flush it to the StreamWriter.
        /// </summary>
        /// <param name="category">The category of the debug data in the log.</param>
        /// <param name="entry">The data to add to the log.</param>
        public void Add(LogCategory category, string entry)
        {
            var now = DateTime.Now;

            string logMessage = string.Format(
                CultureInfo.InvariantCulture,
                @"Category: {0}, Time: {1}:{2:D3}, ""{3}""",
                category,
                now,
                now.Millisecond,
                entry);

            this.m_logStream.WriteLine(logMessage);
        }
    }
}
