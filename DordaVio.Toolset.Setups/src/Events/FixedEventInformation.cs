/*
 * Carries an event id that the caller supplies directly, rather than one built from a band and
 * position.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.Setups.Events
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal sealed class FixedEventInformation : IEventInformation
    {
        internal FixedEventInformation(uint id)
        {
            Id = id;
        }

        public uint Id { get; private set; }
    }
}
