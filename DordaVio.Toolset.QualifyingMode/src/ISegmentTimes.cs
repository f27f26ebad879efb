/*
 * Exposes an outing's file name, its properties keyed by OutingProperty with values typed only as
 * object, its laps, and segments calculated from a count and lap.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DordaVio.Toolset.QualifyingMode {
    public interface ISegmentTimes {
        string FileName { get; }
        IDictionary<OutingProperty, object> OutingProperties { get; }
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
        IEnumerable<LapInformation> Laps { get; }
        IEnumerable<SegmentInformation> CalculateSegments ( int count, int lap );
    }
}
