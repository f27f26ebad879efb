using System;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// A named block of bytes of a category, as a data file stores it.
    /// </summary>
    public sealed class Blob
    {
        public Blob(string name, Guid type, byte[] data)
        {
            Name = name;
            Type = type;
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public string Name { get; }

        public Guid Type { get; }

        public byte[] Data { get; }
    }
}
