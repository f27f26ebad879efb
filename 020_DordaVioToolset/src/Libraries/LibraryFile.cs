using System;
using System.IO;
using System.Text;

namespace DordaVio.Toolset.Libraries
{
    /// <summary>
    /// A library file: a header naming the category of its content (see
    /// <see cref="LibraryCategories"/>), then the content.
    /// </summary>
    public static class LibraryFile
    {
        private const int s_currentVersion = 1;

        /// <summary>
        /// Writes the header of a library file of <paramref name="category"/> to <paramref name="stream"/>
        /// and returns a writer for the content (disposing it closes the stream).
        /// </summary>
        public static BinaryWriter OpenWriter(Stream stream, Guid category)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(s_currentVersion);
            writer.Write(category.ToByteArray());
            return writer;
        }
    }
}
