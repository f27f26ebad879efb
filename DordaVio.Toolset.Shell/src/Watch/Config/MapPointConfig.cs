using System;

using DordaVio.Toolset.TrackMaps;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Describes a track map point that can be serialized and deserialized.
    /// </summary>
    [Serializable]
    public class MapPointConfig : ITrackMapPoint
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MapPointConfig"/> class.
        /// </summary>
        /// <param name="point">The track map point definition.</param>
        internal MapPointConfig(ITrackMapPoint point)
        {
            // Fails early instead of later with a NullReferenceException when copying the
            // coordinates.
            if (point == null)
            {
                throw new ArgumentNullException("point");
            }
            
            X = point.X;
            Y = point.Y;
            // All three values are copied as-is; no scaling or validation is applied.
            D = point.D;
        }

        /// <summary>
        /// Parameterless constructor for the XmlSerializer.
        /// </summary>
        public MapPointConfig()
        {

        }

        #region Implementation of ITrackMapPoint

        /// <summary>
        /// Gets or sets the x co-ordinate.
        /// </summary>
        /// 
        /// <value>The x.</value>
        [System.Xml.Serialization.XmlAttribute]
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the y co-ordinate.
        /// </summary>
        /// 
        /// <value>The y.</value>
        [System.Xml.Serialization.XmlAttribute]
        public double Y { get; set; }

        /// <summary>
        /// Gets or sets the distance.
        /// </summary>
        /// 
        /// <value>The d.</value>
        [System.Xml.Serialization.XmlAttribute]
        public double D { get; set; }

        #endregion
    }
}
