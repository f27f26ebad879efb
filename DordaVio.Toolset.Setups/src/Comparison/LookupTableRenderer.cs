/*
 * Renders a one- or two-dimensional lookup table for comparison. It fills the name and comment, an
 * output description, per-axis input labels combining the unit and interpolation mode, and a Table
 * built from the axis and data cell contents. One-dimensional tables fill Input, while
 * two-dimensional ones fill Input1 and Input2 instead. The unused input properties therefore stay
 * null. Populate runs once from the constructor.
 */
using System;
using System.Globalization;
using System.Linq;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.Setups.LookupTables;

namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Provides an implementation of <see cref="ISetupElementRenderer"/> for the <see cref="ILookupTable"/> interface.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LookupTableRenderer : SetupElementRenderer
    {
        internal LookupTableRenderer(ILookupTable lookupTable)
            : base(lookupTable)
        {
            Populate(lookupTable);
        }
       
        /// <summary>
        /// Gets the lookup <see cref="ILookupTable"/> dimensions.
        /// </summary>
        public int Dimensions
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="LookupTable"/> comment.
        /// </summary>
        public string Comment
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="LookupTable"/> output.
        /// </summary>
        public string Output
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="LookupTable"/> input(s).
        /// </summary>
        public string Input
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="LookupTable"/> first input.
        /// </summary>
        public string Input1
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="LookupTable"/> second input.
        /// </summary>
        public string Input2
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="LookupTable"/> <see cref="Table"/>.
        /// </summary>
        public Table Table
        {
            get;
            private set;
        }

        private void Populate(ILookupTable lookupTable)
        {
            Identifier = lookupTable.Name;
            Name = lookupTable.Name;
            Comment = lookupTable.Comment;
            Output = ComparisonFormatter.Format(lookupTable.Quantity, lookupTable.Unit, lookupTable.UserUnit);

            // Cell contents are copied into lists in their stored order and passed to Table
            // unchanged.
            var data = lookupTable.Values.Select(value => value.Contents).ToList();
            var axis1 = lookupTable.Axis1.Values.Select(value => value.Contents).ToList();

            // Axis1 is formatted before the dimension check because both layouts use it.
            var axisInput1 = FormatInput(lookupTable.Axis1);
            Dimensions = lookupTable.Dimensions;
            switch (Dimensions)
            {
                case 1:
                    Input = axisInput1;
                    Table = new Table(axis1, data);
                    break;
                case 2:
                    Input1 = axisInput1;
                    // Axis2 is read only in the two-dimensional case, so one-dimensional tables
                    // never touch it.
                    Input2 = FormatInput(lookupTable.Axis2);
                    var axis2 = lookupTable.Axis2.Values.Select(value => value.Contents).ToList();
                    Table = new Table(axis1, axis2, data);
                    break;
                default:
                    // Any other dimension count, e.g. 0 or 3, throws NotSupportedException before
                    // Table is assigned.
                    throw new NotSupportedException("Only 1D and 2D tables are supported");
            }
        }

        /// <summary>
        /// Produces an axis label such as "&lt;unit&gt; (&lt;interpolation&gt;)", with the unit
        /// abbreviation taken from UnitsDatabase and the interpolation label in parentheses.
        /// </summary>
        private static string FormatInput(ILookupTableAxis axis)
        {
            var interpolation = String.Format(CultureInfo.CurrentCulture, "({0})", EnumLabelConverter.Format(axis.InterpolationMode));
            // When Quantity holds its default value, the unit database is not consulted and only
            // the parenthesized interpolation text is returned.
            if (axis.Quantity == default(Quantity))
            {
                return interpolation;
            }
            return String.Format(CultureInfo.CurrentCulture, "{0} {1}", UnitsDatabase.Instance.UnitAbbr(axis.Quantity, axis.Unit), interpolation);
        }
    }
}
