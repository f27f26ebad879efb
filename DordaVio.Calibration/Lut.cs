namespace DordaVio.Calibration
{
    using System.Collections.Generic;

    /// <summary>
    /// A lookup table: an index per dimension and the values, the first index running fastest.
    /// </summary>
    public class Lut
    {
        public Lut()
        {
            Indices = new List<LutIndex>();
        }

        public List<LutIndex> Indices { get; private set; }

        public double[] Values { get; set; }
    }

    /// <summary>
    /// One dimension of a <see cref="Lut"/>: its sites (ascending) and how values between and
    /// beyond them are found.
    /// </summary>
    public class LutIndex
    {
        public double[] Values { get; set; }

        public int Sites { get; set; }

        public InterpolationType InterpolationType { get; set; }

        public FitType FitType { get; set; }
    }

    public enum InterpolationType
    {
        Interpolate,
        Extrapolate,
        SampleAndHold,
    }

    public enum FitType
    {
        Linear,
        Table,
    }
}
