/*
 * Immutable pair of a file path and the OutingInformation decoded for it, returned as a job
 * result; both values are stored as given, unchecked.
 */
#region using
using DordaVio.Toolset.Offload;
#endregion

namespace DordaVio.Toolset.Ethernet.Offload
{
    internal class DecodeOutingJobResult 
    {
        public DecodeOutingJobResult(string filePath, OutingInformation outingInformation)
        {
            FilePath = filePath;
            OutingInformation = outingInformation;
        }

        public string FilePath { get; private set; }
        internal OutingInformation OutingInformation { get; private set; }
    }
}
