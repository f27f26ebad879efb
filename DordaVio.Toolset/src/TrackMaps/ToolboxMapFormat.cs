/*
 * Data types that ToolboxMapParser fills in from binary map files: a GPS map that also keeps a 4×4
 * transformation matrix, a point with X, Y, Z and distance values, and a segment that spans point
 * indices. Points and segments can be built empty and then set, or built in one step.
 */
using System.Diagnostics;
using System.Windows;

namespace DordaVio.Toolset.TrackMaps
{
    /// <summary>
    /// A GPS based map read from a binary map file.
    /// </summary>
    public class ToolboxGpsMap : ToolboxMap
    {
        /// <summary>
        /// Transformation matrix
        /// </summary>
        private double[,] m_transformationMatrix;

        /// <summary>
        /// Sets the transformation matrix
        /// </summary>
        /// <param name="matrix">New matrix</param>
        internal void SetTransformationMatrix(double[,] matrix)
        {
            // Keeps the caller's array reference, so later changes to that array are visible here.
            m_transformationMatrix = matrix;
        }
    }

    /// <summary>
    /// The debugger view shows X, Y and D but leaves out Z.
    /// </summary>
    [DebuggerDisplay("X = {X}, Y = {Y}, D = {D}")]
    public class ToolboxMapPoint : ITrackMapPoint
    {
        public ToolboxMapPoint()
        {
        }

        public ToolboxMapPoint(double x, double y, double z, double d)
        {
            X = x;
            Y = y;
            Z = z;
            D = d;
        }

        /// <inheritdoc />
        public double X { get; set; }

        /// <inheritdoc />
        public double Y { get; set; }

        /// <inheritdoc />
        public double Z { get; set; }

        /// <inheritdoc />
        public double D { get; set; }
    }

    public class ToolboxMapSegment : ITrackMapSegment
    {
        public ToolboxMapSegment()
        {
        }

        public ToolboxMapSegment(int firstPoint, int lastPoint, bool isCorner, string name, string label, Int32Rect labelLocation)
        {
            FirstPoint = firstPoint;
            LastPoint = lastPoint;
            IsCorner = isCorner;
            Name = name;
            Label = label;
            LabelLocation = labelLocation;
        }

        public string Name { get; set; }

        public bool IsCorner { get; set; }

        /// <summary>
        /// Indices into the map's point list, read as signed values; nothing here checks their
        /// range or order.
        /// </summary>
        public int FirstPoint { get; set; }
        public int LastPoint { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// Holds a width and height, not right and bottom: stored left 10, right 50 becomes X 10,
        /// Width 40.
        /// </summary>
        public Int32Rect LabelLocation { get; set; }
    }
}
