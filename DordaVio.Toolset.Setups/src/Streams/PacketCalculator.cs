/*
 * Offers static position helpers for a packet's top-level contents. HitTest lists the contents
 * that overlap a span. IsNeighbor uses HitTest to check that nothing but the candidate lies in the
 * gap between it and a span. FindIntersectingOrNeighboringRegion applies both to find the
 * multiplexed region a span overlaps or borders, and UpdateRegionBounds resizes a region to cover
 * all of its sequences' contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Setups.Streams {
    /// <summary>
    /// Provides methods for calculating various attributes of training sequences 
    /// contained in a <see cref="PacketContentContainer"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public static class PacketCalculator {

        public static MultiplexedRegionContent FindIntersectingOrNeighboringRegion(PacketContentContainer packet, int contentStart, int contentLength) {
            if (packet == null) {
                throw new ArgumentNullException("packet");
            }
            var foundRegion = default(MultiplexedRegionContent);
            // Inclusive end here: a start of 4 with length 3 gives 6.
            var contentEnd = contentStart + contentLength - 1;
            int regionEnd;
            // Regions are walked in start order. An overlap returns at once, and a left neighbor
            // can be replaced by a later left or right neighbor. The first region past the span
            // ends the search either way. For example, content 10 to 12 with regions 0 to 4 and 13
            // to 20 returns the second region if nothing lies between them.
            foreach (var region in from c in packet.Contents.OfType<MultiplexedRegionContent>()
                                   orderby c.Start
                                   select c) {
                regionEnd = region.Start + region.Length - 1;
                if (region.Start <= contentEnd && regionEnd >= contentStart) {
                    foundRegion = region;
                    break;
                }
                else if (regionEnd < contentStart) {
                    if (IsNeighbor(packet, region, contentStart, contentLength)) {
                        foundRegion = region;
                    }
                }
                else {
                    if (region.Start > contentEnd) {
                        if (IsNeighbor(packet, region, contentStart, contentLength)) {
                            foundRegion = region;
                            break;
                        }
                        else {
                            break;
                        }
                    }
                }
            }
            return foundRegion;
        }

        public static bool IsNeighbor(PacketContentContainer packet, PacketContent potentialNeighbor, int contentStart, int contentLength) {
            if (packet == null) {
                throw new ArgumentNullException("packet");
            }
            if (potentialNeighbor == null) {
                throw new ArgumentNullException("potentialNeighbor");
            }
            var result = true;
            // Exclusive ends here, unlike FindIntersectingOrNeighboringRegion.
            var regionEnd = potentialNeighbor.Start + potentialNeighbor.Length;
            var contentEnd = contentStart + contentLength;
            // A span that starts right at the candidate's end counts as a neighbor with no test.
            // For example, a candidate at 0 with length 5 and a span starting at 8 test the gap 5
            // to 7.
            if (contentStart >= regionEnd) {
                if (contentStart > regionEnd) {
                    if (HitTest(packet, regionEnd, contentStart - regionEnd).Where(c => c != potentialNeighbor).Any()) {
                        result = false;
                    }
                }
            }
            else {
                // A span that overlaps the candidate falls through and is reported as a neighbor.
                if (contentStart < potentialNeighbor.Start && contentEnd < potentialNeighbor.Start) {
                    if (HitTest(packet, contentEnd, potentialNeighbor.Start - contentEnd).Where(c => c != potentialNeighbor).Any()) {
                        result = false;
                    }
                }
            }
            return result;
        }

        public static void UpdateRegionBounds(MultiplexedRegionContent region) {
            if (region == null) {
                throw new ArgumentNullException("region");
            }
            var contents = region.Sequences.SelectMany(s => s.Contents).ToList();
            // A region with no contents keeps its bounds. Contents at 4 (length 2) and 10 (length
            // 3) give start 4 and length 13 - 4 = 9.
            if (contents.Any()) {
                var start = contents.Min(c => c.Start);
                var end = contents.Max(c => c.Start + c.Length);
                var length = end - start;
                region.Start = start;
                region.Length = length;
            }
        }

        public static IEnumerable<PacketContent> HitTest(PacketContentContainer packet, int start, int length) {
            if (packet == null) {
                throw new ArgumentNullException("packet");
            }
            // The query is deferred and sorted by start, with half-open overlap. Any content type
            // matches, including the candidate itself, which is why IsNeighbor filters it out.
            return packet.Contents.OrderBy(c => c.Start).Where(c => c.Start < (start + length) && (c.Start + c.Length) > start);
        }
    }
}
