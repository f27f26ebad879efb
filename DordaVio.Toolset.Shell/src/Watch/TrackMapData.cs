namespace DordaVio.Toolset.Shell.Watch
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;
    using DordaVio.Toolset.TrackMaps;

    /// <summary>
    /// The track map the live data map shows: the points of the track (by distance), its straight and corner
    /// segments, their colours and the angle the map is drawn at.
    /// </summary>
    public class TrackMapData
    {
        private List<ITrackMapPoint> m_points = new List<ITrackMapPoint>();
        private List<ITrackMapSegment> m_segments = new List<ITrackMapSegment>();

        public TrackMapData()
        {
            StraightColor = Colors.Gray;
            CornerColor = Colors.Red;
        }

        public string Name { get; set; }

        public float InitialAngle { get; set; }

        public Color StraightColor { get; set; }

        public Color CornerColor { get; set; }

        public IEnumerable<ITrackMapPoint> Points => m_points;

        public IEnumerable<ITrackMapSegment> Segments => m_segments;

        /// <summary>
        /// Gets whether the map has no points to draw.
        /// </summary>
        public bool IsEmpty => m_points.Count == 0;

        /// <summary>
        /// Makes the map data of a track map read from a file.
        /// </summary>
        public static TrackMapData FromTrackMap(ITrackMap trackMap)
        {
            var trackMapData = new TrackMapData
            {
                Name = trackMap.Name,
                InitialAngle = trackMap.InitialAngle,
                StraightColor = trackMap.StraightColor,
                CornerColor = trackMap.CornerColor,
            };
            trackMapData.SetPoints(trackMap.Points ?? Enumerable.Empty<ITrackMapPoint>());
            trackMapData.SetSegments(trackMap.Segments ?? Enumerable.Empty<ITrackMapSegment>());
            return trackMapData;
        }

        public void SetPoints(IEnumerable<ITrackMapPoint> points)
        {
            m_points = points.ToList();
        }

        public void SetSegments(IEnumerable<ITrackMapSegment> segments)
        {
            m_segments = segments.ToList();
        }
    }
}
