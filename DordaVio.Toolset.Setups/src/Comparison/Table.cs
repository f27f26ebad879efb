namespace DordaVio.Toolset.Setups.Comparison
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Defines a table in the report.
    /// </summary>
    public class Table : BaseTable<double, double>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Table"/> class.
        /// </summary>
        /// <param name="axis">The axis values.</param>
        /// <param name="values">The values.</param>
        public Table(IEnumerable<double> axis, IEnumerable<double> values)
            : this(axis, values, System.Windows.Controls.Orientation.Vertical)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Table"/> class.
        /// </summary>
        /// <param name="axis">The axis values.</param>
        /// <param name="values">The values.</param>
        /// <param name="orientation">Defines whether the values are horizontal or vertical.</param>
        public Table(IEnumerable<double> axis, IEnumerable<double> values, System.Windows.Controls.Orientation orientation)
            : base(axis, values, orientation)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Table"/> class.
        /// </summary>
        /// <param name="axis1">The first axis values.</param>
        /// <param name="axis2">The second axis values.</param>
        /// <param name="values">The values.</param>
        public Table(IEnumerable<double> axis1, IEnumerable<double> axis2, IEnumerable<double> values)
            : base(axis1, axis2, values)
        {
        }
    }
}
