namespace DordaVio.Toolset.QualifyingMode {
    /// <summary>
    /// One lap of an outing, as ISegmentTimes.Laps lists them. Nothing reads a member of it yet.
    /// </summary>
    public class LapInformation {
    }
}
