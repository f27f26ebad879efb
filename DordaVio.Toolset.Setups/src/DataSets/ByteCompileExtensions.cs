using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.DataSets
{
    /// <summary>
    /// Provides extension methods for types that implement <see cref="IByteCompile"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public static class ByteCompileExtensions
    {
        /// <summary>
        /// Creates a stream and serializes an object within the stream.
        /// </summary>
        /// <param name="dataSet">The object to serialize.</param>
        /// <returns>A stream containing the serialized data and seeked to the beginning.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Caller to dispose of returned object")]
        public static Stream ToStream(this IByteCompile dataSet)
        {
            if (dataSet == null)
            {
                throw new ArgumentNullException("dataSet");
            }
            // The caller owns the returned stream and must dispose it.
            MemoryStream stream = new MemoryStream();
            dataSet.Compile(stream);
            // Rewound so the caller can read the compiled data from the start without seeking
            // first.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }
    }
}
