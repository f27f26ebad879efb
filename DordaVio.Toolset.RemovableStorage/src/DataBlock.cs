using System;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// A block of logged data (a second of channel data, or a batch of events) put together from the parts
    /// that the data chunks of an outing carry.
    /// </summary>
    public sealed class DataBlock
    {
        private byte[] m_data;
        private int m_received;

        /// <summary>
        /// Gets the kind of data in the block.
        /// </summary>
        public DataBlockType BlockType { get; private set; }

        /// <summary>
        /// Gets the number of the logger that wrote the block.
        /// </summary>
        public int LoggerNumber { get; private set; }

        /// <summary>
        /// Gets the size of the whole block in bytes.
        /// </summary>
        public int DataSize => m_data?.Length ?? 0;

        /// <summary>
        /// Gets a value indicating whether every part of the block has been added.
        /// </summary>
        public bool IsComplete => m_data != null && !IsMissingData && m_received == m_data.Length;

        /// <summary>
        /// Gets a value indicating whether a part of the block was lost, so the block cannot be used.
        /// </summary>
        public bool IsMissingData { get; private set; }

        /// <summary>
        /// Gets the bytes of the block.
        /// </summary>
        public byte[] GetData()
        {
            return m_data;
        }

        /// <summary>
        /// Adds the next part. Returns false, leaving the part for a new block, when the block already holds
        /// data and the part does not continue it; the block is then missing data.
        /// </summary>
        internal bool AddPart(DataBlockPart part)
        {
            if (m_data == null)
            {
                BlockType = part.BlockType;
                LoggerNumber = part.LoggerNumber;
                m_data = new byte[part.BlockSize];
                if (part.PartOffset != 0)
                {
                    // The start of the block was lost.
                    IsMissingData = true;
                    return true;
                }
            }
            else if (part.PartOffset != m_received || part.BlockType != BlockType || part.LoggerNumber != LoggerNumber || part.BlockSize != m_data.Length)
            {
                IsMissingData = true;
                return false;
            }

            if (part.PartOffset + part.Data.Length > m_data.Length)
            {
                IsMissingData = true;
                return true;
            }

            Array.Copy(part.Data, 0, m_data, m_received, part.Data.Length);
            m_received += part.Data.Length;
            return true;
        }
    }
}
