using System.Collections.Generic;
using System.Drawing;

namespace DordaVio.DataAccess {
	/// <summary>
	/// The display properties of Tricorder channel.
	/// </summary>
	public sealed class ChannelDisplayProperties {
		/// <summary>
		/// Limits default to zero except DisplayMax and AlarmMax, which the constructor sets to
		/// 1000, so a new instance spans 0 to 1000.
		/// </summary>
		private double m_displayMax;
		private double m_displayMin;
		private double m_alarmMax;
		private double m_alarmMin;
		private int m_decimalPlaces;
		/// <summary>
		/// Starts true, so the display range follows the data until a caller turns it off.
		/// </summary>
		private bool m_autoscale;
		private Color m_colour;
		private string m_description;
		private Unit m_displayUnit;
		private string m_userUnit;
		/// <summary>
		/// Created once in the constructor and exposed only through a getter; callers add and
		/// remove bit fields on this same list instead of replacing it.
		/// </summary>
		private IList<BitField> m_bitFields;

		/// <summary>
		/// Initializes a new instance of the <see cref="ChannelDisplayProperties"/> class.
		/// </summary>
		public ChannelDisplayProperties() {
			// With DisplayMin left at zero, a fresh channel shows a 0 to 1000 range.
			m_displayMax = 1000;
			m_alarmMax = 1000;
			m_autoscale = true;
			// A channel with no colour set draws in blue.
			m_colour = Color.Blue;
			m_bitFields = new List<BitField>();
		}

		/// <summary>
		/// Gets or sets the display maximum value.
		/// </summary>
		public double DisplayMax 
		{
			get { return m_displayMax; }
			set { m_displayMax = value; }
		}

		/// <summary>
		/// Gets or sets the display minimum value.
		/// </summary>
		public double DisplayMin 
		{
			get { return m_displayMin; }
			set { m_displayMin = value; }
		}

		/// <summary>
		/// Gets or sets the display high alarm value.
		/// </summary>
		public double AlarmMax 
		{
			get { return m_alarmMax; }
			set { m_alarmMax = value; }
		}

		/// <summary>
		/// Gets or sets the display low alarm value.
		/// </summary>
		public double AlarmMin 
		{
			get { return m_alarmMin; }
			set { m_alarmMin = value; }
		}

		/// <summary>
		/// Gets or sets the number of decimal places to display when showing the channel.
		/// </summary>
		public int DecimalPlaces 
		{
			get { return m_decimalPlaces; }
			set { m_decimalPlaces = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the display maximum and minimum should automatically adjust to fit the channel's data.
		/// </summary>
		public bool Autoscale 
		{
			get { return m_autoscale; }
			set { m_autoscale = value; }
		}

		/// <summary>
		/// Gets or sets the display colour.
		/// </summary>
		public Color Color 
		{
			get { return m_colour; }
			set { m_colour = value; }
		}

		/// <summary>
		/// Gets or sets the description to show in the title bar when viewing data for this channel.
		/// </summary>
		public string Description 
		{
			get { return m_description; }
			set { m_description = value; }
		}

		/// <summary>
		/// Gets or sets which <see cref="Unit"/> the data should be displayed in.
		/// </summary>
		public Unit DisplayUnit 
		{
			get { return m_displayUnit; }
			set { m_displayUnit = value; }
		}

		/// <summary>
		/// Gets the <see cref="BitField"/>s that comprise this channel.
		/// </summary>
		public IList<BitField> BitFields { get { return m_bitFields; } }

		/// <summary>
		/// Gets or sets the user defined unit text to use when displaying data.
		/// </summary>
		/// <value>The user defined unit text to use when displaying data.</value>
		/// <remarks>Note, unit text must still be recognised by the accompanying calibration file; but is displayed in place of the unit provided by the calibration file.  For example, the calibraion file may return "dezC", however, the user prefers "K".  By setting this property to 'K', Lorlaria Toolbox will display 'K', but will use the calibrated value of 'dezC' when preforming plot calculations</remarks>
		public string UserUnit
		{
			get { return m_userUnit; }
			set { m_userUnit = value; }
		}
	}
}
