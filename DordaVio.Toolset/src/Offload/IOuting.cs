using System;
using System.Collections.Generic;
using Qualefen.Chp.Communication.Offload;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Offload
{
    public interface IOuting
    {
        /// <summary>
        /// Each Can... or state property is paired with a Changed event so the UI can re-query
        /// after it is raised.
        /// </summary>
        int OffloadProgress { get; }
        event EventHandler OffloadProgressChanged;

        string OffloadProgressMessage { get; }
        event EventHandler OffloadProgressMessageChanged;

        event EventHandler OffloadCompleted;

        OutingStatusInformation Status { get; }
        event EventHandler StatusChanged;

        string FilePath { get; }
        event EventHandler FilePathChanged;
        /// <summary>
        /// Exposed without a change event, unlike FilePath.
        /// </summary>
        long Size { get; }

        string Id { get; set; }
        string Name { get; set; }
        string ShortComment { get; set; }
        string LongComment { get; set; }
        string UserComment { get; set; }
        string Location { get; set; }
        /// <summary>
        /// OutingNumber, StartTime and Duration are read-only; only Duration raises a change event,
        /// as it can grow during a refresh.
        /// </summary>
        int OutingNumber { get; }
        DateTime StartTime { get; }
        TimeSpan Duration { get; }
        event EventHandler DurationChanged;
        bool IsShort { get; }
        bool IsStaticTest { get; }
        bool IsMarkedForDeletion { get; }
        event EventHandler IsMarkedForDeletionChanged;

        IEnumerable<ISynchronizedLogger> SecondaryLoggers { get; }

        bool IsActive { get; }
        event EventHandler IsActiveChanged;

        bool CanDelete { get; }
        event EventHandler CanDeleteChanged;

		/// <summary>
		/// Returns the secondary loggers the outing expects but cannot reach; an empty result means
		/// none are missing.
		/// </summary>
		IEnumerable<ISynchronizedLogger> CheckForMissingSecondaryLoggers();

        /// <summary>
        /// Offload the outing with a default naming policy
        /// </summary>
        void BeginOffload();

        /// <summary>
        /// Offload the outing with the specified default name. If a directory is passed, the provided directory will be used for the destination of the offload.
        /// </summary>
        void BeginOffload(string filePath);
        
        /// <summary>
        /// Stops an offload started by BeginOffload on this outing only; CancelOffloads on the
        /// service covers all outings.
        /// </summary>
        void CancelOffload();

        /// <summary>
        /// Returns whether the outing was marked; IsMarkedForDeletionChanged reports the new state.
        /// </summary>
        bool MarkForDeletion();
    }
}
