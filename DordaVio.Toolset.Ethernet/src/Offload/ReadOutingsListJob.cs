using System;
using System.Collections.Generic;
using System.Linq;
using Qualefen.Chp.Communication.Offload.Messages;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Ethernet.Offload
{
    /// <summary>
    /// An offload job that retrieves the list of outings currently on a device.
    /// </summary>
    /// <remarks>
    /// <para>
    /// To retrieve the list of outings, the job reads, using the same synchronous read operation for file system, two files:
    /// <list type="number">
    /// <item>
    /// The summary file, which provides the details about each of the outings available on the device.
    /// </item>
    /// <item>
    /// The set of sync data elements, which provides the synchronised clock times from time the outing was started.
    /// </item>
    /// </list>
    /// </para>
    /// </remarks>
    internal class ReadOutingsListJob : ReadSyncDataJob
    {
        public ReadOutingsListJob( string deviceName, bool isScrutineering )
            : base( deviceName, isScrutineering )
        {
        }

        protected override void Run()
        {
            var summaryFileName = OutingFileInfoDecoder.CreateSummaryFileName( IsScrutineering );
            var summaryFileResponse = ReadFile( summaryFileName );

            // Only a non-null summary response leads to a result, 100% progress and the completed
            // event; a null response leaves all three unset.
            if ( summaryFileResponse != null )
            {
                // Sync data is read only once the summary file has answered, and is read whatever
                // that answer's status is.
                var syncData = ReadSyncData();
                var outingSummaries = DecodeOutingSummaries( summaryFileResponse );

                Result = new ReadOutingsListJobResult( outingSummaries, syncData );
                Progress = 100;

                OnCompleted(EventArgs.Empty);
            }
        }

        private IEnumerable<OutingSummary> DecodeOutingSummaries(ReadDataSetResponseMessage summaryFileResponse)
        {
            // Stays null for any status other than a successful read, so the result can hold null
            // summaries, including for "File not found".
            IEnumerable<OutingSummary> outingSummaries = null;

            if ( summaryFileResponse != null )
            {
                // Statuses are matched by exact text. "File not found" is treated as no outings
                // and is not logged.
                if ( summaryFileResponse.Status == "File read OK" )
                {
                    // Copied into a list so the decoded summaries are fixed when the result is
                    // built.
                    outingSummaries = new List<OutingSummary>( OutingFileInfoDecoder.Decode( summaryFileResponse.GetDataSetData() ) );
                }
                else if ( summaryFileResponse.Status != "File not found" )
                {
                    Log.Add( Severity.Error, LogSource, "An error occurred while retrieving outing information from the device. ({0})", summaryFileResponse.Status );
                }
            }
            else
            {
                Log.Add( Severity.Error, LogSource, "An error occurred while retrieving outing information from the device. The device did not respond within the allowed time." );
            }

            return outingSummaries;
        }
    }
}
