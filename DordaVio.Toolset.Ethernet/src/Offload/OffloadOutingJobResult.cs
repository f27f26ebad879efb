/*
 * Bundles a file path, an OutingInformation value and a deletion flag, each set once by the
 * constructor and never changed afterwards.
 */
using DordaVio.Toolset.Offload;

namespace DordaVio.Toolset.Ethernet.Offload
{
    internal class OffloadOutingJobResult
    {
        public OffloadOutingJobResult(string filePath, OutingInformation outingInformation, bool wasOutingMarkedForDeletion)
        {
            FilePath = filePath;
            OutingInformation = outingInformation;
            // The constructor's wasOutingMarkedForDeletion argument becomes the MarkedForDeletion
            // property.
            MarkedForDeletion = wasOutingMarkedForDeletion;
        }

        public string FilePath { get; private set; }
        internal OutingInformation OutingInformation { get; private set; }
        public bool MarkedForDeletion { get; private set; }
    }
}
