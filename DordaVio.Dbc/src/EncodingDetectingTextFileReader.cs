using System.IO;
using System.Text;

namespace DordaVio.Dbc
{
    /// <summary>
    /// Reads a whole text file whose encoding is not declared. A byte order mark decides the
    /// encoding; without one the text is taken as UTF-8 if it is valid UTF-8, otherwise in the
    /// system's ANSI code page, in which DBC files are usually written.
    /// </summary>
    internal static class EncodingDetectingTextFileReader
    {
        /// <summary>
        /// Read the whole file as text
        /// </summary>
        /// <param name="fileName">Filename</param>
        /// <returns>The file's text</returns>
        public static string Read(string fileName)
        {
            byte[] bytes = File.ReadAllBytes(fileName);

            // A byte order mark (UTF-8, UTF-16 or UTF-32) is detected by the reader itself.
            if (HasByteOrderMark(bytes))
            {
                using (StreamReader reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }

            try
            {
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Default.GetString(bytes);
            }
        }

        private static bool HasByteOrderMark(byte[] bytes)
        {
            return (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
                || (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
                || (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
                || (bytes.Length >= 4 && bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0xFE && bytes[3] == 0xFF);
        }
    }
}
