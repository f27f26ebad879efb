using System;

namespace DordaVio.Dbc
{
    /// <summary>
    /// Represents an attribute whose values are strings.
    /// </summary>
    public class StringAttribute : DbcAttribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringAttribute"/> class.
        /// </summary>
        /// <param name="name">The name of the attribute.</param>
        public StringAttribute(string name)
            : base(AttributeType.String, name)
        {
        }
    }
}
