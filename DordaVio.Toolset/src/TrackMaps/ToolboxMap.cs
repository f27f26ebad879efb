using System.Collections.Generic;
using System.Windows.Media;

namespace DordaVio.Toolset.TrackMaps
{
    /// <summary>
    /// A track map read from a Toolbox map file.
    /// </summary>
    public class ToolboxMap : ITrackMap
    {
        public float Length { get; set; }

        public float InitialAngle { get; set; }

        public string Name { get; set; }

        public Color StraightColor { get; set; }

        public Color CornerColor { get; set; }

        public ICollection<ITrackMapSegment> Segments { get; set; }

        public ICollection<ITrackMapPoint> Points { get; set; }

        public ICollection<float> Splits { get; set; }
    }
}
