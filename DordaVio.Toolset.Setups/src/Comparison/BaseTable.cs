using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace DordaVio.Toolset.Setups.Comparison
{
	/// <summary>
	/// A table of values over one or two axes, as shown in comparison reports. Its text form (<see cref="ToString"/>)
	/// is the one the comparison viewer reads back: the axes, "Values:" and the values, the orientation of a
	/// one-dimensional table, and the axis names, separated by "; ".
	/// </summary>
	/// <typeparam name="TAxis">The type of the axis sites.</typeparam>
	/// <typeparam name="TValue">The type of the values.</typeparam>
	public class BaseTable<TAxis, TValue> : ITable
	{
		private readonly List<TAxis> m_axis1;
		private readonly List<TAxis> m_axis2;
		private readonly List<TValue> m_values;

		/// <summary>Initializes a one-dimensional table.</summary>
		public BaseTable(IEnumerable<TAxis> axis, IEnumerable<TValue> values, Orientation orientation)
		{
			m_axis1 = (axis ?? throw new ArgumentNullException(nameof(axis))).ToList();
			m_values = (values ?? throw new ArgumentNullException(nameof(values))).ToList();
			Orientation = orientation;
		}

		/// <summary>Initializes a two-dimensional table; the values run along the first axis first.</summary>
		public BaseTable(IEnumerable<TAxis> axis1, IEnumerable<TAxis> axis2, IEnumerable<TValue> values)
		{
			m_axis1 = (axis1 ?? throw new ArgumentNullException(nameof(axis1))).ToList();
			m_axis2 = (axis2 ?? throw new ArgumentNullException(nameof(axis2))).ToList();
			m_values = (values ?? throw new ArgumentNullException(nameof(values))).ToList();
		}

		public string Axis1Name { get; set; }

		public string Axis2Name { get; set; }

		public Orientation Orientation { get; }

		public IEnumerable<TAxis> Axis1 => m_axis1;

		public IEnumerable<TAxis> Axis2 => m_axis2;

		public IEnumerable<TValue> Values => m_values;

		/// <summary>Gets the table as rows of the first axis, with a column per site of the second axis.</summary>
		public DataTable DataTable
		{
			get
			{
				var table = new DataTable { Locale = CultureInfo.InvariantCulture };
				table.Columns.Add(Axis1Name ?? string.Empty, typeof(TAxis));
				if (m_axis2 == null)
				{
					table.Columns.Add(string.Empty, typeof(TValue));
					for (var i = 0; i < m_axis1.Count; i++)
						table.Rows.Add(m_axis1[i], i < m_values.Count ? (object)m_values[i] : DBNull.Value);
				}
				else
				{
					foreach (var site in m_axis2)
						table.Columns.Add(Convert.ToString(site, CultureInfo.InvariantCulture), typeof(TValue));
					for (var i = 0; i < m_axis1.Count; i++)
					{
						var row = new object[m_axis2.Count + 1];
						row[0] = m_axis1[i];
						for (var j = 0; j < m_axis2.Count; j++)
						{
							var index = i + j * m_axis1.Count;
							row[j + 1] = index < m_values.Count ? (object)m_values[index] : DBNull.Value;
						}
						table.Rows.Add(row);
					}
				}
				return table;
			}
		}

		public override string ToString()
		{
			var values = "Values:" + Format(m_values);
			return m_axis2 == null
				? string.Join("; ", Format(m_axis1), values, Orientation == Orientation.Horizontal ? "Orientation h" : "Orientation v", Axis1Name)
				: string.Join("; ", Format(m_axis1), Format(m_axis2), values, Axis1Name, Axis2Name);
		}

		private static string Format<T>(IEnumerable<T> items)
		{
			return typeof(T) == typeof(string)
				? "'" + string.Join("','", items) + "'"
				: string.Join(",", items.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)));
		}
	}
}
