namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Where a logger of a removable storage file keeps its outing records and its data.
    /// </summary>
    public sealed class LoggerInfo
    {
        internal LoggerInfo(LoggerType loggerType, uint firstOutingChunkIndex, uint outingRecordChunkCount, uint firstDataChunkIndex, uint dataChunkCount)
        {
            LoggerType = loggerType;
            FirstOutingChunkIndex = firstOutingChunkIndex;
            OutingRecordChunkCount = outingRecordChunkCount;
            FirstDataChunkIndex = firstDataChunkIndex;
            DataChunkCount = dataChunkCount;
        }

        /// <summary>
        /// Gets the logger type.
        /// </summary>
        public LoggerType LoggerType { get; }

        /// <summary>
        /// Gets the index of the logger's first outing record chunk.
        /// </summary>
        public uint FirstOutingChunkIndex { get; }

        /// <summary>
        /// Gets the number of outing record chunks.
        /// </summary>
        public uint OutingRecordChunkCount { get; }

        /// <summary>
        /// Gets the index of the logger's first data chunk.
        /// </summary>
        public uint FirstDataChunkIndex { get; }

        /// <summary>
        /// Gets the number of data chunks.
        /// </summary>
        public uint DataChunkCount { get; }

        /// <summary>
        /// Gets the index of the logger's last data chunk.
        /// </summary>
        public uint LastDataChunkIndex => FirstDataChunkIndex + DataChunkCount - 1;
    }
}
