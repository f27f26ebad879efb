using System;

using DordaVio.Toolset.TrackMaps;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Describes each of the segments that define a track.
    /// </summary>
    [Serializable]
    public class MapSegmentConfig : ITrackMapSegment
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MapSegmentConfig"/> class.
        /// </summary>
        /// <param name="segment">The track map segment definition.</param>
        internal MapSegmentConfig(ITrackMapSegment segment)
        {
            // Fails early instead of later with a NullReferenceException when copying fields.
            if (segment == null)
            {
                throw new ArgumentNullException("segment");
            }

            Name = segment.Name;
            IsCorner = segment.IsCorner;
            // FirstPoint and LastPoint are indices into the map's point list, so they only make
            // sense alongside the points saved with them.
            FirstPoint = segment.FirstPoint;
            LastPoint = segment.LastPoint;
            // Name and Label are copied as-is and may be null; null values are left out of the XML
            // attributes.
            Label = segment.Label;
        }

        /// <summary>
        /// Parameterless constructor for the XmlSerializer.
        /// </summary>
        public MapSegmentConfig()
        {

        }

        #region Implementation of ITrackMapSegment

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// 
        /// <value>The name of the segment.</value>
        [System.Xml.Serialization.XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is corner.
        /// </summary>
        /// 
        /// <value><c>true</c> if this instance is corner; otherwise, <c>false</c>.</value>
        [System.Xml.Serialization.XmlAttribute]
        public bool IsCorner { get; set; }

        /// <summary>
        /// Gets or sets the first point.
        /// </summary>
        /// 
        /// <value>The index of the first point in the segment.</value>
        [System.Xml.Serialization.XmlAttribute]
        public int FirstPoint { get; set; }

        /// <summary>
        /// Gets or sets the last point.
        /// </summary>
        /// 
        /// <value>The index of the last point in the segment.</value>
        [System.Xml.Serialization.XmlAttribute]
        public int LastPoint { get; set; }

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        /// 
        /// <value>The label.</value>
        [System.Xml.Serialization.XmlAttribute]
        public string Label { get; set; }

        #endregion
    }
}
