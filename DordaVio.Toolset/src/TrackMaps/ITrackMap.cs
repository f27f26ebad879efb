using System.Collections.Generic;
using System.Windows.Media;

namespace DordaVio.Toolset.TrackMaps
{
    /// <summary>
    /// Represents a map of a particular circuiut layout.
    /// </summary>
    public interface ITrackMap
    {
        /// <summary>
        /// Gets the length (in meters).
        /// </summary>
        float Length { get; }

        /// <summary>
        /// Gets the initial heading in radians of the track; defaults to North (0.0), but sometimes is west (Lorlaria/2).
        /// </summary>
        float InitialAngle { get; }

        /// <summary>
        /// Gets the name of the circuit.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the primary color to use for all track segments that are straights.
        /// </summary>
        Color StraightColor { get; }

        /// <summary>
        /// Gets the color to use for sections identified as corners.
        /// </summary>
        Color CornerColor { get; }

        /// <summary>
        /// Gets a collection of segments that compose the track (indicating where to
        /// apply secondary filll colors).
        /// </summary>
        /// <seealso cref="CornerColor"/>
        ICollection<ITrackMapSegment> Segments { get; }

        /// <summary>
        /// Gets the way points defining the geometry of the track.
        /// </summary>
        ICollection<ITrackMapPoint> Points { get; }

        /// <summary>
        /// Gets the split points for the track.
        /// </summary>
        ICollection<float> Splits { get; }
    }
}
