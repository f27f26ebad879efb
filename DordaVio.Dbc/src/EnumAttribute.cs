using System;
using System.Collections.Generic;

namespace DordaVio.Dbc
{
    /// <summary>
    /// Attribute with an enum type
    /// </summary>
    public class EnumAttribute : DbcAttribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name</param>
        public EnumAttribute(string name)
            : base(AttributeType.Enum, name)
        {
            // Created empty here and the setter is private, so callers fill this list in place
            // rather than replacing it.
            Values = new List<string>();
        }

        /// <summary>
        /// List of possible values
        /// </summary>
        public List<string> Values { get; private set; }
    }
}
