namespace DordaVio.Toolset.Setups.Comparison
{
    using System.Collections.Generic;

    /// <summary>
    /// Defines a table of text values, on text axes, in the report.
    /// </summary>
    public class StringTable : BaseTable<string, string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringTable"/> class.
        /// </summary>
        /// <param name="axis">The axis values.</param>
        /// <param name="values">The values.</param>
        public StringTable(IEnumerable<string> axis, IEnumerable<string> values)
            : this(axis, values, System.Windows.Controls.Orientation.Vertical)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StringTable"/> class.
        /// </summary>
        /// <param name="axis">The axis values.</param>
        /// <param name="values">The values.</param>
        /// <param name="orientation">Defines whether the values are horizontal or vertical.</param>
        public StringTable(IEnumerable<string> axis, IEnumerable<string> values, System.Windows.Controls.Orientation orientation)
            : base(axis, values, orientation)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StringTable"/> class.
        /// </summary>
        /// <param name="axis1">The first axis values.</param>
        /// <param name="axis2">The second axis values.</param>
        /// <param name="values">The values.</param>
        public StringTable(IEnumerable<string> axis1, IEnumerable<string> axis2, IEnumerable<string> values)
            : base(axis1, axis2, values)
        {
        }
    }
}
