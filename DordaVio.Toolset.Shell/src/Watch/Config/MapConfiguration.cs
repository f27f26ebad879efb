using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Xml.Serialization;

using DordaVio.Toolset.TrackMaps;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// The data required to re-create a TrackMap.
    /// </summary>
    [Serializable]
    public class MapConfiguration
    {
        /// <summary>
        /// The collection of segments.
        /// </summary>
        [NonSerialized]
        private Collection<MapSegmentConfig> m_segments = new Collection<MapSegmentConfig>();

        /// <summary>
        /// The collection of points.
        /// </summary>
        [NonSerialized]
        private Collection<MapPointConfig> m_points = new Collection<MapPointConfig>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MapConfiguration"/> class.
        /// </summary>
        /// <param name="trackMapData">The track map data to copy.</param>
        internal MapConfiguration(TrackMapData trackMapData)
        {
            // Copies values out of the track map data. A null argument throws
            // NullReferenceException here, before any point or segment is copied.
            Name = trackMapData.Name;
            InitialAngle = trackMapData.InitialAngle;
            StraightColor = trackMapData.StraightColor;
            CornerColor = trackMapData.CornerColor;

            // Points are copied before segments; segments hold point indices, so both lists must
            // keep the source order for those indices to stay valid.
            foreach (ITrackMapPoint point in trackMapData.Points)
	        {
                m_points.Add(new MapPointConfig(point));
	        }

            foreach (ITrackMapSegment segment in trackMapData.Segments)
            {
                m_segments.Add(new MapSegmentConfig(segment));
            }
        }
        
        /// <summary>
        /// Parameterless constructor for the XmlSerializer.
        /// </summary>
        public MapConfiguration()
        {

        }

        /// <summary>
        /// Gets or sets the name of the track.
        /// </summary>
        /// 
        /// <value>The name of the track map.</value>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the initial angle.
        /// </summary>
        /// 
        /// <value>The initial angle.</value>
        [XmlAttribute]
        public float InitialAngle { get; set; }

        /// <summary>
        /// Gets or sets the colour of the straight parts of the track.
        /// </summary>
        /// 
        /// <value>The colour of the straights.</value>
        [XmlIgnore]
        public Color StraightColor { get; set; }

        /// <summary>
        /// Gets or sets the colour of the straight parts of the track, as a string, for serialization.
        /// </summary>
        /// 
        /// <value>The colour of the straights.</value>
        [XmlAttribute("StraightColor")]
        public string StraightColorAsString
        {
            // Written as the colour's string form (for example #FFFF0000) so that the setter can
            // parse it back on load.
            get { return StraightColor.ToString(); }
            // An unparsable or missing attribute value makes the converter throw, which fails the
            // whole document load.
            set { StraightColor = (Color)ColorConverter.ConvertFromString(value); }
        }

        /// <summary>
        /// Gets or sets the colour of the corner parts of the track.
        /// </summary>
        /// 
        /// <value>The colour of the corners.</value>
        [XmlIgnore]
        public Color CornerColor { get; set; }

        /// <summary>
        /// Gets or sets the colour of the corner parts of the track, as a string, for serialization.
        /// </summary>
        /// 
        /// <value>The colour of the corners.</value>
        [XmlAttribute("CornerColor")]
        public string CornerColorAsString
        {
            // Same round trip as the straight colour: ToString on save, ColorConverter on load.
            get { return CornerColor.ToString(); }
            set { CornerColor = (Color)ColorConverter.ConvertFromString(value); }
        }

        /// <summary>
        /// Gets the segments.
        /// </summary>
        /// 
        /// <value>The segments that outline the track.</value>
        [XmlArrayItem]
        public Collection<MapSegmentConfig> Segments
        {
            get { return m_segments; }
        }

        /// <summary>
        /// Gets the points that define the track.
        /// </summary>
        [XmlArrayItem]
        public Collection<MapPointConfig> Points
        {
            get { return m_points; }
        }
        
        /// <summary>
        /// Creates new track map data from this configuration.
        /// </summary>
        public TrackMapData CreateTrackMapData()
        {
            // Builds fresh track map data each call; the points and segments are handed over as
            // this object's own collections.
            TrackMapData trackMapData = new TrackMapData
            {
                Name = Name,
                StraightColor = StraightColor,
                CornerColor = CornerColor,
                InitialAngle = InitialAngle
            };

            // Points are set before segments, matching the order in which segments refer to point
            // indices.
            trackMapData.SetPoints(Points);
            trackMapData.SetSegments(Segments);

            return trackMapData;
        }
    }
}
