using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DordaVio.Dbc
{
    /// <summary>
    /// Reads a text file that keeps track of the line number and contains convenient methods for parsing/warnings
    /// </summary>
    internal class LineCountingTextFileReader
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fileName">Filename</param>
        /// <param name="reportWarning">Delegate to report warnings</param>
        public LineCountingTextFileReader(string fileName, Action<string> reportWarning)
        {
            // May be null, in which case ReportWarning drops warnings without reporting them.
            m_reportWarning = reportWarning;
            // The whole file is split into lines up front, so LineNumber can later be set back or
            // forward without rereading the file.
            using (StringReader reader = new StringReader(EncodingDetectingTextFileReader.Read(fileName)))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    m_lines.Add(line);
                    line = reader.ReadLine();
                }
            }
        }

        /// <summary>
        /// Report a warning with the current line number
        /// </summary>
        /// <param name="warning">Warning</param>
        public void ReportWarning(string warning)
        {
            if (m_reportWarning != null)
            {
                m_reportWarning(
                    string.Format(CultureInfo.CurrentCulture, DbcFileResources.LineXY, LineNumber, warning));
            }
        }

        /// <summary>
        /// Report an error with the current line number
        /// </summary>
        /// <param name="error">Error</param>
        public void ThrowError(string error)
        {
            // Uses the same 1-based line number as ReportWarning.
            throw new DbcParseException(string.Format(CultureInfo.CurrentCulture,
                DbcFileResources.LineXY, LineNumber, error));
        }

        /// <summary>
        /// Report an error with the current line number
        /// </summary>
        /// <param name="error">Error</param>
        /// <param name="innerException">Exception if this error is the result of an exception</param>
        public void ThrowError(string error, Exception innerException)
        {
            throw new DbcParseException(string.Format(CultureInfo.CurrentCulture,
                DbcFileResources.LineXY, LineNumber, error), innerException);
        }

        /// <summary>
        /// Get current line number.  Lines being read are 0-based.
        /// </summary>
        public int LineNumber { get; set; }

        /// <summary>
        /// Get the next non-empty line of text, trimmed.
        /// </summary>
        /// <param name="line">Line read, or null if the end of file was reached</param>
        /// <returns>True indicates a line was successfully read, false indicates EOF reached</returns>
        public bool GetNextLine(out string line)
        {
            // Empty and whitespace-only lines are skipped but still advance LineNumber; at end of
            // file this returns false with line set to null.
            bool success = false;
            line = ReadLine();
            while (line != null)
            {
                line = line.Trim();
                if (!string.IsNullOrEmpty(line))
                {
                    success = true;
                    break;
                }
                line = ReadLine();
            }
            return success;
        }

        private string ReadLine()
        {
            string line = null;
            // Past the last line this returns null without advancing, so repeated calls at the end
            // leave LineNumber equal to the line count.
            if (LineNumber < m_lines.Count)
            {
                line = m_lines[LineNumber];
                LineNumber++;
            }
            return line;
        }

        private Action<string> m_reportWarning;

        private List<string> m_lines = new List<string>();
    }
}
