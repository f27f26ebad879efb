/*
 * Renders a rate table as its name plus a dictionary that maps each active entry's key name to its
 * formatted rate. A protected channel is either listed under a marked key or, when it is not to be
 * shown, left out and folded into a hex hash stored in Hash. This lets a comparison still tell
 * hidden content apart.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups.Channels;
    using DordaVio.Toolset.Setups.RateTables;
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// A class representing a comparison of rate tables.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class RateTableRenderer : SetupElementRenderer
    {
        /// <summary>
        /// Rates at or below this value count as off. Such entries are skipped and appear neither
        /// in Entries nor in the hash.
        /// </summary>
        private const Int32 s_offRate = 0;

        private readonly ReportDictionary m_entries = new ReportDictionary();

        internal RateTableRenderer( RateTable table, Boolean protectedChannelsVisible  )
            : base( table )
        {
            Populate( table, protectedChannelsVisible );
        }

        /// <summary>
        /// Gets the entries in the rate table.
        /// </summary>
        public ReportDictionary Entries
        {
            get
            {
                return m_entries;
            }
        }

        /// <summary>
        /// Populates this comparison based on the rate table to compare.
        /// </summary>
        private void Populate( RateTable table, Boolean protectedChannelsVisible )
        {
            Identifier = table.Name;
            Name = table.Name;

            int protHash = 0;
            bool protHas = false;
            
            foreach( var ri in table.RateEntriesInformation.Where( r => r.Rate > s_offRate ) )
            {
                // An entry with no key is listed under the empty string.
                var key = ri.Key != null ? ri.Key.Name : string.Empty;
                var value = ComparisonFormatter.FormatRate( ri.Rate );
                
                // If it's a protected channel, then remove it from the rate table list
                // unless specified otherwise
                var channel = table.Setup.ResolveResource<Channel>(ri.Key);
                // An entry whose key resolves to no channel in the setup is listed as it is, with
                // no protection check.
                if (channel != null)
                {
                    if (!channel.IsProtected)
                    {
                        m_entries.Add(key, value);
                    }
                    else if (protectedChannelsVisible)
                    {
                        // A visible protected channel is listed under its key wrapped in the
                        // ProtectedFormat resource, which keeps it apart from an unprotected key
                        // of the same name.
                        key = string.Format(CultureInfo.CurrentCulture, ComparisonResources.ProtectedFormat, key);
                        m_entries.Add(key, value);
                    }
                    else
                    {
                        protHas = true;
                        // XOR makes the combined value independent of the order in which the
                        // hidden entries are visited.
                        protHash ^= key.GetHashCode() ^ value.GetHashCode();
                    }
                }
                else
                {
                    m_entries.Add( key, value );
                }
            }

            if( protHas )
            {
                // Hash is only overwritten when at least one entry was hidden. The "X2" format
                // gives uppercase hex of at least two digits, so 10 becomes "0A".
                Hash = protHash.ToString( "X2", CultureInfo.CurrentCulture );
            }
        }
    }
}
