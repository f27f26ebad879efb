/*
 * Lists the keys used in ISegmentTimes.OutingProperties; since values are typed only as object,
 * readers must cast each one themselves.
 */
namespace DordaVio.Toolset.QualifyingMode {
    public enum OutingProperty {
        OutingNumber,
        SessionNumber,
        IsStaticTest,
        CreationTime,
        CreationTimeUtc,
        TimeZone,
        FirstSectionNumber,
        LastSectionNumber,
        FastSectionNumber,
        Name,
        Id,
        Location,
        ShortComment,
        LongComment,
        SystemDetails,
        UserComment
    }
}
