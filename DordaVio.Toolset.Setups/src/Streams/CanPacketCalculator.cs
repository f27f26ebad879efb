/*
 * Answers four layout questions for a CAN packet: which multiplexed region a bit range touches or
 * borders, whether a content borders a range, what a region's bounds are, and which contents a
 * range hits. Each public method sends big-endian packets with OSEK bit numbering to a private
 * version and all other packets to PacketCalculator. The private versions pass every start through
 * BitCalculator.OsekToFollowsEndianness before comparing, so overlap and adjacency are judged on
 * converted positions. The region search calls the neighbor test, and the neighbor test calls
 * packet.HitTest to look for contents in the gap.
 */
namespace DordaVio.Toolset.Setups.Streams
{
    using DordaVio.Dbc;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Obsolete: Use CanPacketCalculator from DordaVio.Toolset.Metadata.Core
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", error: false)]
    public static class CanPacketCalculator
    {
        /// <summary>
        /// Returns the region that overlaps the range or, failing that, one that borders it; null
        /// when neither is found.
        /// </summary>
        public static MultiplexedRegionContent FindIntersectingOrNeighboringRegion(CanPacket packet, int contentStart, int contentLength)
        {
            MultiplexedRegionContent result = null;
            if (IsBigEndianOsek(packet))
            {
                result = FindIntersectingOrNeighboringRegionInBigEndianOsek(packet, contentStart, contentLength);
            }
            else
            {
                result = PacketCalculator.FindIntersectingOrNeighboringRegion(packet, contentStart, contentLength);
            }

            return result;
        }

        /// <summary>
        /// Tells whether potentialNeighbor borders the range with no other content in the gap
        /// between them.
        /// </summary>
        public static bool IsNeighbor(CanPacket packet, PacketContent potentialNeighbor, int contentStart, int contentLength)
        {
            bool result = true;
            if (IsBigEndianOsek(packet))
            {
                result = IsNeighborInBigEndianOsek(packet, potentialNeighbor, contentStart, contentLength);
            }
            else
            {
                result = PacketCalculator.IsNeighbor(packet, potentialNeighbor, contentStart, contentLength);
            }

            return result;
        }

        /// <summary>
        /// Recomputes region.Start and region.Length from the contents of its sequences.
        /// </summary>
        public static void UpdateRegionBounds(CanPacket packet, MultiplexedRegionContent region)
        {
            if (IsBigEndianOsek(packet))
            {
                UpdateRegionBoundsInBigEndianOsek(packet, region);
            }
            else
            {
                PacketCalculator.UpdateRegionBounds(region);
            }
        }

        /// <summary>
        /// Lists the packet's contents that overlap the given bit range.
        /// </summary>
        public static IEnumerable<PacketContent> HitTest(CanPacket packet, int start, int length)
        {
            IEnumerable<PacketContent> result;
            if (IsBigEndianOsek(packet))
            {
                result = HitTestInBigEndianOsek(packet, start, length);
            }
            else
            {
                result = PacketCalculator.HitTest(packet, start, length);
            }

            return result;
        }

        /// <summary>
        /// Walks regions in ascending converted start; the first overlapping region wins at once, a
        /// bordering region before the range is kept as a fallback, and the first region after the
        /// range ends the search.
        /// </summary>
        private static MultiplexedRegionContent FindIntersectingOrNeighboringRegionInBigEndianOsek(CanPacket packet, int contentStart, int contentLength)
        {
            if (packet.BitNumbering != CanBitNumbering.OSEK)
            {
                throw new NotSupportedException();
            }

            if (packet.Endianness != Endianness.Big)
            {
                throw new NotSupportedException();
            }

            MultiplexedRegionContent result = null;
            contentStart = (int)BitCalculator.OsekToFollowsEndianness((uint)contentStart, ByteOrder.BigEndian);
            // Inclusive end: start 10 with length 4 gives 13, so a region at 12 of length 5 (end
            // 16) intersects because 12 <= 13 and 16 >= 10.
            int contentEnd = contentStart + contentLength - 1;
            // Regions are ordered by their converted start. The early break
            // below relies on the order the loop actually visits.
            foreach (MultiplexedRegionContent existingRegion in packet.Contents.OfType<MultiplexedRegionContent>().OrderBy(c => BitCalculator.OsekToFollowsEndianness((uint)c.Start, ByteOrder.BigEndian)))
            {
                int existingRegionStart = (int)BitCalculator.OsekToFollowsEndianness((uint)existingRegion.Start, ByteOrder.BigEndian);
                int existingRegionEnd = existingRegionStart + existingRegion.Length - 1;

                // Check if intersects
                if (existingRegionStart <= contentEnd && existingRegionEnd >= contentStart)
                {
                    result = existingRegion;
                    break;
                }

                // Check if this is a neighbor before existing region
                if (existingRegionEnd < contentStart)
                {
                    // A later bordering region before the range overwrites an earlier one, so the
                    // closest in sort order is kept.
                    if (IsNeighborInBigEndianOsek(packet, existingRegion, contentStart, contentLength))
                    {
                        // Use it as fallback, but keep searching to prioritize intersecting regions
                        result = existingRegion;
                    }
                }
                else if (existingRegionStart > contentEnd)
                {
                    // Region lies after the content; only this one can still be a neighbor, so exit now.
                    if (!IsNeighborInBigEndianOsek(packet, existingRegion, contentStart, contentLength))
                    {
                        // No later region can border the range, so any fallback found earlier is
                        // returned.
                        break;
                    }

                    result = existingRegion;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true unless a gap lies between the two and some other content sits in it; ranges
        /// that overlap also count as neighbors.
        /// </summary>
        private static bool IsNeighborInBigEndianOsek(CanPacket packet, PacketContent potentialNeighbor, int contentStart, int contentLength)
        {
            if (packet.BitNumbering != CanBitNumbering.OSEK)
            {
                throw new NotSupportedException();
            }

            if (packet.Endianness != Endianness.Big)
            {
                throw new NotSupportedException();
            }

            bool result = true;
            contentStart = (int)BitCalculator.OsekToFollowsEndianness((uint)contentStart, ByteOrder.BigEndian);
            int potentialNeighborStart = (int)BitCalculator.OsekToFollowsEndianness((uint)potentialNeighbor.Start, ByteOrder.BigEndian);
            // Unlike the region search, these ends are exclusive: start 4 with length 4 gives 8.
            int potentialNeighborEnd = potentialNeighborStart + potentialNeighbor.Length;
            int contentEnd = contentStart + contentLength;
            if (contentStart >= potentialNeighborEnd)
            {
                // Content starting exactly at the neighbor's end touches it and skips the gap
                // check; with start 10 after an end of 8, the two bits 8..9 are hit-tested and any
                // content there other than the neighbor makes this false.
                if (contentStart > potentialNeighborEnd && packet.HitTest(potentialNeighborEnd, contentStart - potentialNeighborEnd).Where(c => c != potentialNeighbor).Any())
                {
                    result = false;
                }
            }
            else if (contentStart < potentialNeighborStart)
            {
                // Content ending exactly at the neighbor's start touches it; otherwise the gap
                // from contentEnd to the neighbor's start is checked the same way.
                if (contentEnd < potentialNeighborStart && packet.HitTest(contentEnd, potentialNeighborStart - contentEnd).Where(c => c != potentialNeighbor).Any())
                {
                    result = false;
                }
            }

            return result;
        }

        private static void UpdateRegionBoundsInBigEndianOsek(CanPacket packet, MultiplexedRegionContent region)
        {
            if (packet.BitNumbering != CanBitNumbering.OSEK)
            {
                throw new NotSupportedException();
            }

            if (packet.Endianness != Endianness.Big)
            {
                throw new NotSupportedException();
            }

            // Gathers contents across every sequence; with none the region keeps its current
            // bounds.
            IEnumerable<PacketContent> allContents = region.Sequences.SelectMany(s => s.Contents);
            if (allContents.Any())
            {
                var starts = allContents.Select(content => new { Start = (int)BitCalculator.OsekToFollowsEndianness((uint)content.Start, ByteOrder.BigEndian), Length = content.Length });
                int min = starts.Min(c => c.Start);
                // Contents at converted 8 (length 4) and 20 (length 2) give min 8, max 22 and
                // length 14.
                int max = starts.Max(c => c.Start + c.Length);
                int length = max - min;
                // Only the start is converted back to OSEK numbering; the length stays a plain bit
                // count.
                region.Start = (int)BitCalculator.FollowsEndiannessToOsek((uint)min, ByteOrder.BigEndian);
                region.Length = length;
            }
        }

        private static IEnumerable<PacketContent> HitTestInBigEndianOsek(CanPacket packet, int start, int length)
        {
            if (packet.BitNumbering != CanBitNumbering.OSEK)
            {
                throw new NotSupportedException();
            }

            if (packet.Endianness != Endianness.Big)
            {
                throw new NotSupportedException();
            }

            start = (int)BitCalculator.OsekToFollowsEndianness((uint)start, ByteOrder.BigEndian);
            var allItems = packet.Contents.Select(content => new { Start = (int)BitCalculator.OsekToFollowsEndianness((uint)content.Start, ByteOrder.BigEndian), Length = content.Length, Content = content });
            // Half-open overlap: range start 10 with length 4 matches content at 13 of length 1
            // but not content at 14. The query is deferred, so packet contents are read when the
            // result is enumerated.
            IEnumerable<PacketContent> items = from c in allItems.OrderBy(c => c.Start)
                                               where c.Start < start + length && (c.Start + c.Length) > start
                                               select c.Content;

            return items;
        }

        /// <summary>
        /// True only for Big endianness with OSEK numbering; Little, or Big with FollowsEndianness,
        /// gives false, and any other enum value throws UnexpectedEnumValueException.
        /// </summary>
        private static bool IsBigEndianOsek(CanPacket packet)
        {
            var result = false;
            switch (packet.Endianness)
            {
                case Endianness.Big:
                    switch (packet.BitNumbering)
                    {
                        case CanBitNumbering.FollowsEndianness:
                            break;
                        case CanBitNumbering.OSEK:
                            result = true;
                            break;
                        default:
                            throw new DordaVio.UnexpectedEnumValueException("BitNumbering", (int)packet.BitNumbering, typeof(CanBitNumbering));
                    }

                    break;
                case Endianness.Little:
                    break;
                default:
                    throw new DordaVio.UnexpectedEnumValueException("packet.Endianness", (int)packet.Endianness, typeof(Endianness));
            }

            return result;
        }
    }
}
