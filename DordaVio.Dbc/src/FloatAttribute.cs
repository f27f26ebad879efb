namespace DordaVio.Dbc
{
    /// <summary>
    /// Attribute with a float value
    /// </summary>
    public class FloatAttribute : DbcAttribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name</param>
        public FloatAttribute(string name)
            : base(AttributeType.Float, name)
        {
        }

        /// <summary>
        /// Minimum value
        /// </summary>
        public float Min { get; set; }

        /// <summary>
        /// Maximum value
        /// </summary>
        public float Max { get; set; }
    }
}
