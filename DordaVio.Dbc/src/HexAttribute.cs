namespace DordaVio.Dbc
{
    /// <summary>
    /// Atribute with a hexadecimal value
    /// </summary>
    public class HexAttribute : DbcAttribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name</param>
        public HexAttribute(string name)
            : base(AttributeType.Hex, name)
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
