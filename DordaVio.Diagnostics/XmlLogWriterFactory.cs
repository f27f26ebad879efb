using System;
using System.Globalization;
using System.IO;

namespace DordaVio.Diagnostics
{
    /// <summary>
    /// Creates the <see cref="XmlLogWriter"/> of a program, in the "Logs" folder of its store
    /// under the user's local application data.
    /// </summary>
    public static class XmlLogWriterFactory
    {
        private const string s_logsFolderName = "Logs";

        /// <summary>
        /// Creates a writer whose file is named after <paramref name="name"/>, in
        /// &lt;local application data&gt;\<paramref name="relativePath"/>\Logs (a rooted
        /// <paramref name="relativePath"/> stands for itself).
        /// </summary>
        /// <param name="relativePath">The program's store, relative to the local application data folder.</param>
        /// <param name="name">The start of the file name, e.g. the program's title and version.</param>
        /// <param name="archive">
        /// <see langword="true"/> to start a new file, named with the date and time, on each run and keep
        /// those of earlier runs; <see langword="false"/> to write "name.xml" anew on each run.
        /// </param>
        public static XmlLogWriter Create(string relativePath, string name, bool archive)
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                relativePath ?? string.Empty,
                s_logsFolderName);
            Directory.CreateDirectory(directory);

            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            var fileName = archive
                ? string.Format(CultureInfo.InvariantCulture, "{0} {1:yyyy-MM-dd HH-mm-ss-fff}.xml", name, DateTime.Now)
                : name + ".xml";

            return new XmlLogWriter(Path.Combine(directory, fileName));
        }
    }
}
