/*
 * Decodes one outing entry of the summary reply. Start time and duration are kept as given, and
 * the packed content word yields two flags plus the outing number.
 */
namespace Qualefen.Chp.Communication.Offload.Messages
{
    using System.Collections.Generic;
    using System.Diagnostics;

    [DebuggerDisplay("#{OutingNumber} Combined:{IsCombined}")]
    public sealed class BackgroundOutingDetailMessage
    {
        private const uint s_outingMarkedForDeletion = 0x80000000; //highest bit
        private const uint s_isCombined = 0x40000000;  //second highest bit.

        /// <summary>
        /// Starts empty; the summary parser adds one entry per synchronized logger that lists this
        /// outing.
        /// </summary>
        public List<BackgroundOutingSyncLogger> SyncLoggers { get; } = new List<BackgroundOutingSyncLogger>();

        /// <summary>
        /// This constructor is internal, as it doesn't make sense for users to create
        /// instances of this configuration.
        /// </summary>
        internal BackgroundOutingDetailMessage(uint startTime, uint duration, uint content)
        {
            StartTime = startTime;
            Duration = duration;

            var outingContent = content;
            // Each flag bit is cleared once read, so the number keeps only the low 30 bits and
            // always fits a non-negative int; for example 0xC0000005 gives deletion true, combined
            // true and OutingNumber 5.
            IsMarkedForDeletion = ((s_outingMarkedForDeletion & outingContent) == s_outingMarkedForDeletion);
            if (IsMarkedForDeletion)
            {
                outingContent &= (~s_outingMarkedForDeletion);
            }
            IsCombined = ((s_isCombined & outingContent) == s_isCombined);
            if (IsCombined)
            {
                outingContent &= (~s_isCombined);
            }
            OutingNumber = (int)outingContent;
        }

        public uint StartTime { get; }

        public uint Duration { get; }

        public int OutingNumber { get; }

        public bool IsMarkedForDeletion { get; }

        public bool IsCombined { get; }
    }
}
