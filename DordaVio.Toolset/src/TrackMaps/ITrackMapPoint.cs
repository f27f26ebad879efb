namespace DordaVio.Toolset.TrackMaps
{
    /// <summary>
    /// Represents a point (in circuit co-ordinate space) that defines the geometry of a track.
    /// </summary>
    public interface ITrackMapPoint
    {
        /// <summary>
        /// Gets the x-axis coordinate of the point.
        /// </summary>
        double X { get; }

        /// <summary>
        /// Gets the y-axis coordinate of the point.
        /// </summary>
        double Y { get; }

        /// <summary>
        /// Gets the distance percent along the track where this point lies (0.0-1.0).
        /// </summary>
        /// <remarks>
        /// This property is used to place split markers along the track between circuit
        /// defined way points.
        /// </remarks>
        double D { get; }
    }
}
