namespace DordaVio.Toolset.QualifyingMode {
    /// <summary>
    /// One timed segment of a lap, as ISegmentTimes.CalculateSegments returns them. Nothing reads a
    /// member of it yet.
    /// </summary>
    public class SegmentInformation {
    }
}
