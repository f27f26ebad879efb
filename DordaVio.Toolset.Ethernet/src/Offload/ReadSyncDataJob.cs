/*
 * Reads the sync-data file from the device and turns it into SyncData entries. Run calls
 * ReadSyncData, which builds the scrutineering or normal file name and fetches it through ReadFile
 * via the parent OffloadJobQueue. On a "File read OK" status it decodes the bytes with
 * SyncDataFile.Decode; a missing file, any other status or no response are logged and give a null
 * result. ReadFile turns an InvalidOperationException into a stored exception, a Cancel call and a
 * null response. Run then wraps whatever came back, null included, sets progress to 100 and raises
 * completion.
 */
#region using

using System;
using System.Collections.Generic;
using System.Globalization;

using Qualefen.Chp.Communication.Offload.Messages;

using DordaVio.Diagnostics;

#endregion

namespace DordaVio.Toolset.Ethernet.Offload
{
    internal class ReadSyncDataJob : TcpOffloadJob
    {
        public ReadSyncDataJob(string deviceName, bool isScrutineering)
        {
            IsScrutineering = isScrutineering;

            // Gives log entries a source such as "OffloadService (name)", or the scrutineering
            // variant when that flag is set.
            LogSource = string.Format(CultureInfo.InvariantCulture, 
                                      IsScrutineering ? 
                                      "ScrutineeringOffloadService ({0})" : 
                                      "OffloadService ({0})",
                                      deviceName);
        }

        protected bool IsScrutineering { get; private set; }
        protected string LogSource { get; private set; }

        protected override void Run()
        {
            // Whatever ReadSyncData returns, null included, is wrapped; progress and completion
            // follow regardless of outcome.
            Result = new ReadSyncDataJobResult(ReadSyncData());
            Progress = 100;
            OnCompleted(EventArgs.Empty);
        }

        protected ReadDataSetResponseMessage ReadFile(string fileName)
        {
            ReadDataSetMessage readCommand = new ReadDataSetMessage {FullPath = fileName};
            ReadDataSetResponseMessage result = null;
            try
            {
                // ParentQueue must be an OffloadJobQueue for this cast to succeed.
                result = ((OffloadJobQueue)ParentQueue).RunCommand<ReadDataSetResponseMessage>(readCommand, this);
            }
            catch (InvalidOperationException exception)
            {
                Log.Add(Severity.Error, 
                        LogSource,
                        string.Format(CultureInfo.InvariantCulture, 
                                      "An exception occurred while retrieving outing information from the device. ({0})",
                                      exception.Message));
                // The exception is recorded before Cancel, and the caller receives null, which
                // ReadSyncData logs as a timeout.
                Exception = exception;
                Cancel();
            }

            return result;
        }

        protected IEnumerable<SyncData> ReadSyncData()
        {
            IEnumerable<SyncData> result = null;

            string syncDataFileName = OutingFileInfoDecoder.CreateSyncDataFileName(IsScrutineering);
            ReadDataSetResponseMessage response = ReadFile(syncDataFileName);

            if (response != null)
            {
                // Statuses are compared as exact, case-sensitive strings.
                if (response.Status == "File read OK")
                {
                    byte[] xmlFile = response.GetDataSetData();
                    if (xmlFile != null)
                    {
                        Log.Add(Severity.Debug, LogSource, "Primary logger detected");

                        // Decode returns null for empty or whitespace-only content, which leaves
                        // the result null.
                        SyncDataFile syncDataFile = SyncDataFile.Decode(xmlFile);
                        if (syncDataFile != null)
                        {
                            result = syncDataFile.Entries;
                        }
                    }
                }
                else if (response.Status == "File not found")
                {
                    Log.Add(Severity.Info, LogSource, "Outing synchronization data not present on device.");
                }
                else
                {
                    // The status text is passed as the format argument of the message.
                    Log.Add(Severity.Error,
                                LogSource,
                                "An error occurred while retrieving synchronized outing information from the device. ({0})",
                                response.Status);
                }
            }
            else
            {
                Log.Add(Severity.Error,
                            LogSource,
                            "An error occurred while retrieving synchronized outing information from the device. The device did not respond within the allowed time.");
            }

            return result;
        }
    }
}
