namespace DordaVio.Toolset.TrackMaps
{
    /// <summary>
    /// Represents a comnplete segment part of a track map. 
    /// </summary>
    public interface ITrackMapSegment
    {
        /// <summary>
        /// Gets the name of the track section.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets a value indicating whether this segment is a corner.
        /// </summary>
        bool IsCorner { get; }

        /// <summary>
        /// Gets the index of the first point composing the segment.
        /// </summary>
        int FirstPoint { get; }

        /// <summary>
        /// Gets the index of the last point composing the segment.
        /// </summary>
        int LastPoint { get; }

        /// <summary>
        /// Gets the label to display on the map (typically turn/corner number).
        /// </summary>
        string Label { get; }
    }
}
