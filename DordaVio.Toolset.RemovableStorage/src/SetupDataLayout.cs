namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Where a removable storage file keeps the setup records and the setup files' data.
    /// </summary>
    public sealed class SetupDataLayout
    {
        internal SetupDataLayout(uint firstSetupRecordChunkIndex, uint setupRecordChunkCount, uint firstSetupDataChunkIndex, uint setupDataChunkCount)
        {
            FirstSetupRecordChunkIndex = firstSetupRecordChunkIndex;
            SetupRecordChunkCount = setupRecordChunkCount;
            FirstSetupDataChunkIndex = firstSetupDataChunkIndex;
            SetupDataChunkCount = setupDataChunkCount;
        }

        /// <summary>
        /// Gets the index of the first setup record chunk.
        /// </summary>
        public uint FirstSetupRecordChunkIndex { get; }

        /// <summary>
        /// Gets the number of setup record chunks.
        /// </summary>
        public uint SetupRecordChunkCount { get; }

        /// <summary>
        /// Gets the index of the first setup data chunk.
        /// </summary>
        public uint FirstSetupDataChunkIndex { get; }

        /// <summary>
        /// Gets the number of setup data chunks.
        /// </summary>
        public uint SetupDataChunkCount { get; }

        /// <summary>
        /// Gets the index of the last setup data chunk.
        /// </summary>
        public uint LastChunkIndex => FirstSetupDataChunkIndex + SetupDataChunkCount - 1;
    }
}
