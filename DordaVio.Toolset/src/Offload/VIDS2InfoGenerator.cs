/*
 * Records where the latest offload was written, in one fixed XML file under the local application
 * data folder. NewOffload checks the given file path, cuts it down to its directory and passes
 * that to GenerateXmlFile. GenerateXmlFile rewrites the whole file with the current local time and
 * that directory, and retries when it hits an IOException. WritePropertyNameValuePair writes each
 * property as a single element with name and value attributes. Success or final failure is only
 * logged, so the caller gets no result.
 */
using System;
using System.IO;
using System.Globalization;
using System.Xml;
using System.Threading;

using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Offload
{
    public static class VIDS2InfoGenerator
    {
        #region Private Constants

        /// <summary>
        /// Pause after each failed attempt. There is no pause after the last one, so five failures
        /// in a row sleep four times, about 400 ms in all.
        /// </summary>
        private const Int32 s_writeXmlAttemptIntervalMs = 100;
        private const Int32 s_maxAttempts = 5;

        /// <summary>
        /// This is the source used for logging
        /// </summary>
        private const String s_source = "VIDS2InfoGenerator";

        #endregion

        #region Private Static Fields

        /// <summary>
        /// Computed once, when the class is first used. Every offload overwrites this same file, so
        /// it only ever describes the most recent offload.
        /// </summary>
        private static readonly String s_xmlFile = Path.Combine(Folders.GetFolderPath(Folders.SpecialFolder.Local_ApplicationData_VI, true), "Lorlaria Logger Information.xml");

        #endregion

        #region Public Static Methods

        public static void NewOffload(String filePath)
        {
            if (String.IsNullOrEmpty(filePath) == true)
            {
                throw new ArgumentException("The string cannot be null or empty.", "filePath");
            }

            // A rooted path makes the directory written to the XML independent of the process's
            // current directory.
            if (Path.IsPathRooted(filePath) == false)
            {
                throw new ArgumentException("The string must represent a rooted file path.", "filePath");
            }

            if (String.IsNullOrEmpty(Path.GetFileName(filePath)) == true)
            {
                throw new ArgumentException("The path must contain a file name.", "filePath");
            }

            Log.Add(Severity.Information, s_source, "Generating XML file");

            // Removing everything from the last directory separator onward leaves only the
            // directory. For example, "C:\Data\run.dat" becomes "C:\Data".
            if (GenerateXmlFile(filePath.Remove(filePath.LastIndexOf(Path.DirectorySeparatorChar))) == true)
            {
                Log.Add(Severity.Information, s_source, "Generated XML file");
            }
            else
            {
                Log.Add(Severity.Error, s_source, "Failed to generate XML file");
            }
        }

        #endregion

        #region Private Static Methods

        private static Boolean GenerateXmlFile(String directoryName)
        {
            Boolean generateXml = false;

            Int32 numAttempts = 0;
            // The loop ends on the first successful write or after s_maxAttempts tries, whichever
            // comes first.
            while (generateXml == false && numAttempts < s_maxAttempts)
            {
                numAttempts++;

                try
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Encoding = System.Text.Encoding.UTF8;

                    // FileMode.Create truncates an existing file, so each retry starts again from
                    // an empty file.
                    using (FileStream stream = new FileStream(s_xmlFile, FileMode.Create))
                    {
                        using (XmlWriter writer = XmlWriter.Create(stream))
                        {
                            writer.WriteStartDocument();
                            writer.WriteStartElement("logger-information");
                            writer.WriteStartAttribute("name");
                            writer.WriteValue("Toolset");
                            writer.WriteEndAttribute();
                            writer.WriteStartAttribute("version");
                            writer.WriteValue("1.0");
                            writer.WriteEndAttribute();

                            writer.WriteStartElement("section");
                            writer.WriteStartAttribute("name");
                            writer.WriteValue("offload");
                            writer.WriteEndAttribute();

                            // write pair of property tags
                            WritePropertyNameValuePair(writer, "date", DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture));
                            // The date property above uses a fixed pattern with the invariant
                            // culture, so its text does not depend on the machine's locale.
                            WritePropertyNameValuePair(writer, "path", directoryName);

                            writer.WriteEndElement();
                            writer.WriteEndElement();
                        }
                    }

                    generateXml = true;
                }
                catch (IOException e)
                {
                    // Only IOException is caught and retried. Any other exception leaves the loop
                    // and propagates through NewOffload to its caller.
                    Log.Add(Severity.Error, s_source, "IOException writing XML file (attempt {0} of {1}): {2}", numAttempts, s_maxAttempts, e.Message);
                }

                if ((generateXml == false) && (numAttempts < s_maxAttempts))
                {
                    Thread.Sleep(s_writeXmlAttemptIntervalMs);
                }
            }

            return generateXml;
        }

        private static void WritePropertyNameValuePair(XmlWriter writer, String name, Object value)
        {
            // Produces an element of the form <property name="..." value="..."/>. The value object
            // is converted to text by XmlWriter.WriteValue.
            writer.WriteStartElement("property");
            writer.WriteStartAttribute("name");
            writer.WriteValue(name);
            writer.WriteEndAttribute();
            writer.WriteStartAttribute("value");
            writer.WriteValue(value);
            writer.WriteEndAttribute();
            writer.WriteEndElement();
        }

        #endregion
    }
}
