using System;
using System.IO;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A store of binary objects that is sent to a device as one data set.
    /// </summary>
    public interface IBlobStore : IDisposable
    {
        /// <summary>
        /// Writes the whole store into a new stream, positioned at its start.
        /// </summary>
        Stream ToStream();
    }
}
