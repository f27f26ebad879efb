namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// A part of a <see cref="DataBlock"/> as a data chunk carries it:
    /// <c>byte BlockType, byte LoggerNumber, ushort 0, uint BlockSize, uint PartOffset, uint PartSize</c>, then the bytes.
    /// </summary>
    internal sealed class DataBlockPart
    {
        internal const int HeaderSize = 16;

        internal DataBlockPart(DataBlockType blockType, int loggerNumber, uint blockSize, uint partOffset, byte[] data)
        {
            BlockType = blockType;
            LoggerNumber = loggerNumber;
            BlockSize = blockSize;
            PartOffset = partOffset;
            Data = data;
        }

        internal DataBlockType BlockType { get; }

        internal int LoggerNumber { get; }

        internal uint BlockSize { get; }

        internal uint PartOffset { get; }

        internal byte[] Data { get; }
    }
}
