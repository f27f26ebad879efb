/*
 * Decodes one outing entry of a background outing summary. StartTime and Duration are kept as
 * given, and the content word is split into two flag bits and an outing number. SyncLoggers starts
 * empty and is filled by BackgroundOutingSummaryMessage from the summary's extended section.
 */
using System.Collections.Generic;

namespace DordaVio.Toolset.Ethernet.Offload.Messages
{
    [System.Diagnostics.DebuggerDisplay( "#{OutingNumber} Combined:{IsCombined}" )]
    class BackgroundOutingDetailMessage
    {
        const uint s_outingMarkedForDeletion = 0x80000000;
        const uint s_isCombined = 0x40000000;

        public List<BackgroundOutingSyncLogger> SyncLoggers { get; } = new List<BackgroundOutingSyncLogger>();

        public BackgroundOutingDetailMessage( uint startTime, uint duration, uint content )
        {
            StartTime = startTime;
            Duration = duration;
            uint temp = content;
            // Example: content 0xC0000005 sets both flags, each flag bit is cleared in turn, and
            // OutingNumber becomes 5; content 0x00000007 gives no flags and an outing number of 7.
            IsMarkedForDeletion = ( s_outingMarkedForDeletion & temp ) == s_outingMarkedForDeletion;
            if( IsMarkedForDeletion )
            {
                temp &= ~s_outingMarkedForDeletion;
            }
            IsCombined = ( s_isCombined & temp ) == s_isCombined;
            if( IsCombined )
            {
                temp &= ~s_isCombined;
            }
            OutingNumber = ( int )temp;
        }

        public uint StartTime { get; }

        public uint Duration { get; }

        public int OutingNumber { get; }

        public bool IsMarkedForDeletion { get; }

        public bool IsCombined { get; }
    }
}
