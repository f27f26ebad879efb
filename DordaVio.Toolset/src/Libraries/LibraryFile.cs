using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.PropertyDatabases;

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
        /// The extension of library files.
        /// </summary>
        public const string FileExtensionWithPeriod = ".tlf";

        /// <summary>
        /// Writes the header of a library file of <paramref name="category"/> to <paramref name="stream"/>
        /// and returns a writer for the content (disposing it closes the stream).
        /// </summary>
        public static BinaryWriter OpenWriter(Stream stream, Guid category)
        {
            return OpenWriter(stream, category, null);
        }

        /// <summary>
        /// Writes the header of a library file of <paramref name="category"/>, tagged with the channels its content
        /// brings (e.g. an exported math channel or a sensor's outputs), and returns a writer for the content.
        /// </summary>
        public static BinaryWriter OpenWriter(Stream stream, Guid category, IEnumerable<ChannelIdentifier> channels)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            List<ChannelIdentifier> tags = channels?.Where(channel => channel != null).ToList() ?? new List<ChannelIdentifier>();
            var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(s_currentVersion);
            writer.Write(category.ToByteArray());
            writer.Write(tags.Count);
            foreach (ChannelIdentifier channel in tags)
            {
                writer.Write(channel.Name ?? string.Empty);
                writer.Write((int)channel.Quantity);
                writer.Write(channel.UserUnit ?? string.Empty);
            }
            return writer;
        }

        /// <summary>
        /// Reads the header of a library file from <paramref name="stream"/> and returns a reader for the content
        /// (disposing it closes the stream).
        /// </summary>
        /// <exception cref="InvalidDataException">The stream holds no library file this version reads.</exception>
        public static BinaryReader OpenReader(Stream stream, out Guid category)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            var reader = new BinaryReader(stream, Encoding.UTF8);
            try
            {
                if (reader.ReadInt32() != s_currentVersion)
                    throw new InvalidDataException("Not a library file of a version this Toolset reads.");
                category = new Guid(reader.ReadBytes(16));
                int channelCount = reader.ReadInt32();
                for (int i = 0; i < channelCount; i++)
                {
                    reader.ReadString();
                    reader.ReadInt32();
                    reader.ReadString();
                }
            }
            catch (EndOfStreamException ex)
            {
                reader.Dispose();
                throw new InvalidDataException("The library file is too short.", ex);
            }
            catch (InvalidDataException)
            {
                reader.Dispose();
                throw;
            }

            return reader;
        }

        /// <summary>
        /// Gets the category of the library file at <paramref name="path"/>; false when it is none or cannot be read.
        /// </summary>
        public static bool TryReadCategory(string path, out Guid category)
        {
            category = Guid.Empty;
            try
            {
                using (BinaryReader reader = OpenReader(File.OpenRead(path), out category))
                    return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
            {
                return false;
            }
        }
    }
}
