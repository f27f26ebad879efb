using System;
using System.IO;
using System.Text;
using System.Xml;

namespace DordaVio.Diagnostics
{
    /// <summary>
    /// Writes every entry added to the <see cref="Log"/> of this AppDomain, from its creation until
    /// it is disposed, to an XML file: a &lt;Log&gt; element holding one &lt;Entry&gt; per entry.
    /// Each entry is flushed as it is written, so the file can be read while the program runs.
    /// </summary>
    public sealed class XmlLogWriter : IDisposable
    {
        private readonly object m_lock = new object();
        private XmlWriter m_writer;

        internal XmlLogWriter(string filePath)
        {
            FilePath = filePath;

            var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            m_writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = true });
            m_writer.WriteStartDocument();
            m_writer.WriteStartElement("Log");
            m_writer.Flush();

            Log.Added += Log_Added;
        }

        /// <summary>The file the log is written to.</summary>
        public string FilePath { get; }

        private void Log_Added(object sender, LogEventArgs e)
        {
            lock (m_lock)
            {
                if (m_writer == null)
                {
                    return;
                }

                m_writer.WriteStartElement("Entry");
                m_writer.WriteAttributeString("time", e.Time.ToString("o"));
                m_writer.WriteAttributeString("severity", Log.GetName(e.Severity));
                m_writer.WriteAttributeString("source", ToXmlText(e.Source));
                m_writer.WriteString(ToXmlText(e.Description));
                m_writer.WriteEndElement();
                m_writer.Flush();
            }
        }

        /// <summary>
        /// Characters that XML cannot hold (control characters from device data) become '?'.
        /// </summary>
        private static string ToXmlText(string text)
        {
            if (text == null)
            {
                return string.Empty;
            }

            StringBuilder builder = null;
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                bool valid = XmlConvert.IsXmlChar(c)
                    || (char.IsHighSurrogate(c) && i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], c));
                if (!valid)
                {
                    builder = builder ?? new StringBuilder(text);
                    builder[i] = '?';
                }
                else if (char.IsHighSurrogate(c))
                {
                    i++;
                }
            }

            return builder?.ToString() ?? text;
        }

        /// <summary>
        /// Stops writing and closes the file.
        /// </summary>
        public void Dispose()
        {
            Log.Added -= Log_Added;

            lock (m_lock)
            {
                if (m_writer != null)
                {
                    m_writer.WriteEndElement();
                    m_writer.WriteEndDocument();
                    m_writer.Dispose();
                    m_writer = null;
                }
            }
        }
    }
}
