using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DordaVio.Lin
{
    /// <summary>
    /// A simple wrapper around StreamReader.ReadLine that tracks line numbers for error reporting purposes.
    /// </summary>
    internal class LineCountingTextFileReader
    {
        // ----- protected interface

        [DebuggerDisplay("{Number}: {Text}")]
        private class Line
        {
            /// <summary>
            /// Zero-based index of the physical line where this statement started, even when later
            /// lines were joined onto it.
            /// </summary>
            public int Number;
            public string Text;
        }

        private readonly List<Line> m_lines = new List<Line>();
        private Line m_currentLine;
        private int m_currentLineIndex;

        // ----- public interface -----

        public LineCountingTextFileReader(string fileName)
        {
            // Read all lines, stripping comments and ignoring blank lines, and notate them with line number
            using (var sr = new StreamReader(fileName, Encoding.Default, true))
            {
                // Counts from zero, so the first physical line is line 0.
                var lineNumber = 0;
                var line = sr.ReadLine();
                var withinCommentedOutRegion = false;
                Line previousLine = null;
                while (line != null)
                {
                    // Strip comments and whitespace
                    StripComments(ref line, ref withinCommentedOutRegion);
                    // Trim after stripping so a line holding only a comment becomes empty and is
                    // skipped.
                    line = line.Trim();
                    if (!String.IsNullOrEmpty(line))
                    {
                        // Append to previous line if desired
                        if (previousLine != null)
                        {
                            // A statement without a closing ';', '{' or '}' keeps collecting
                            // lines; joined with a space so tokens do not merge.
                            previousLine.Text += " " + line;
                        }
                        // Otherwise add as new line
                        else
                        {
                            m_lines.Add(new Line
                            {
                                Number = lineNumber,
                                Text = line
                            });
                        }

                        // Determine whether to keep line for appending to next one or not
                        if (line.EndsWith(";", StringComparison.Ordinal) ||
                            line.EndsWith("{", StringComparison.Ordinal) ||
                            line.EndsWith("}", StringComparison.Ordinal))
                        {
                            previousLine = null;
                        }
                        else
                        {
                            // The next non-empty line is appended here; blank lines between do not
                            // end the statement.
                            previousLine = m_lines.Last();
                        }
                    }

                    // Read next
                    line = sr.ReadLine();
                    ++lineNumber;
                }
            }

            // Null when the file holds nothing but comments and blank lines, which makes the first
            // read fail.
            m_currentLine = m_lines.FirstOrDefault();
            m_currentLineIndex = 0;
        }

        private static void StripComments(ref string line, ref bool withinCommentedOutRegion)
        {
            var repeat = true;
            do
            {
                repeat = false;

                if (!withinCommentedOutRegion)
                {
                    var startOfIgnoredLine = line.IndexOf("//", StringComparison.Ordinal);
                    var startOfCommentedOutRegion = line.IndexOf("/*", StringComparison.Ordinal);
                    if ((startOfCommentedOutRegion != -1) && ((startOfIgnoredLine == -1) || (startOfCommentedOutRegion < startOfIgnoredLine)))
                    {
                        // If we are commented out, determine whether ending comment is also within this line
                        var endOfCommentedOutRegion = line.IndexOf("*/", StringComparison.Ordinal);
                        if (endOfCommentedOutRegion != -1)
                        {
                            // Strip and repeat
                            line = line.Substring(0, startOfCommentedOutRegion) + line.Substring(endOfCommentedOutRegion + 2);
                            withinCommentedOutRegion = false;
                            repeat = true;
                        }
                        else
                        {
                            withinCommentedOutRegion = true;
                            line = line.Substring(0, startOfCommentedOutRegion);
                            repeat = true;
                        }
                    }
                    else if (startOfIgnoredLine != -1)
                    {
                        line = line.Substring(0, startOfIgnoredLine);
                        repeat = true;
                    }
                }
                else
                {
                    var endOfCommentedOutRegion = line.IndexOf("*/", StringComparison.Ordinal);
                    if (endOfCommentedOutRegion != -1)
                    {
                        // Keep only text after the block's end, then rescan it for new comments.
                        line = line.Substring(endOfCommentedOutRegion + 2);
                        withinCommentedOutRegion = false;
                        repeat = true;
                    }
                    else
                    {
                        // The whole line is inside an open block comment.
                        line = String.Empty;
                    }
                }
            } while (repeat && !String.IsNullOrEmpty(line));
        }

        /// <summary>
        /// The line number that a consumer thinks we are on.
        /// </summary>
        public int LineNumber
        {
            get
            {
                var lineNumber = 0;
                if (m_currentLine != null)
                {
                    lineNumber = m_currentLine.Number;
                }
                else if (m_lines.Any())
                {
                    // Past the end, report one beyond the last content line so errors at end of
                    // file point after it.
                    lineNumber = m_lines.Last().Number + 1;
                }
                return lineNumber;
            }
            set
            {
                // Only lines that start a statement can be found; any other number moves the
                // reader to the end.
                m_currentLine = m_lines.SingleOrDefault(line => line.Number == value);
                m_currentLineIndex = (m_currentLine != null) ? m_lines.IndexOf(m_currentLine) : m_lines.Count;
            }
        }

        /// <summary>
        /// See whether there is a next string to process or not.
        /// </summary>
        /// <param name="line">The string.</param>
        /// <returns>True if there is an additional string to process (line will be good), false otherwise (line will be null).</returns>
        public bool TryGetNextLine(out string line)
        {
            line = ReadLine();
            // Null and empty both mean no more content; stored lines are never empty.
            return !String.IsNullOrEmpty(line);
        }

        private string ReadLine()
        {
            string result = null;
            if (m_currentLine != null)
            {
                result = m_currentLine.Text;
                ++m_currentLineIndex;
                // Moves on before returning, so LineNumber then reports the next statement, not
                // the one returned.
                m_currentLine = (m_currentLineIndex < m_lines.Count) ? m_lines[m_currentLineIndex] : null;
            }
            return result;
        }
    }
}
