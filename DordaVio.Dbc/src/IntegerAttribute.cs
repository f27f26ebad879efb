namespace DordaVio.Dbc
{
    /// <summary>
    /// Attribute with an integer type
    /// </summary>
    public class IntegerAttribute : DbcAttribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name</param>
        public IntegerAttribute(string name)
            : base(AttributeType.Integer, name)
        {
        }

        /// <summary>
        /// Minimum value
        /// </summary>
        public int Min { get; set; }
        
        /// <summary>
        /// Maximum value
        /// </summary>
        public int Max { get; set; }
    }
}
