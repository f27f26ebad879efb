using System;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Names an event with the start and end time of a changed span; no check is made on the
	/// values.
	/// </summary>
	public sealed class EventChange
	{
		private string m_name;
		private long m_startTime;
		private long m_endTime;

		public EventChange(String name, long startTime, long endTime)
		{
			m_name = name;
			m_startTime = startTime;
			m_endTime = endTime;
		}

		#region Public Properties
		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public long StartTime
		{
			get
			{
				return m_startTime;
			}
		}

		public long EndTime
		{
			get
			{
				return m_endTime;
			}
		}
        #endregion
    }

    /// <summary>
    /// Pairs a lap number with its time; the values are stored without any check.
    /// </summary>
    public sealed class LapUpdate
	{
		private int m_number;
		private long m_time;

		public LapUpdate(int number, long time)
		{
			m_number = number;
			m_time = time;
		}

		#region Public Properties
		public int Number
		{
			get
			{
				return m_number;
			}
		}

		public long Time
		{
			get
			{
				return m_time;
			}
		}
        #endregion
    }

    ///<remarks>Follows the standard .NET pattern of specifying (Object sender, T e) as the type of event handler.</remarks>
    ///<typeparam name="ItemType">The type of the data item involved in the event.</typeparam>
    public sealed class GenericEventArgs<ItemType> : EventArgs
	{
		private ItemType m_data;

		#region Public Properties
		public ItemType Data
		{
			get
			{
				return m_data;
			}
		}
		#endregion

		/// <summary>
		/// Stores the item as given, and null is allowed.
		/// </summary>
		public GenericEventArgs(ItemType data)
		{
			this.m_data = data;
		}
	}
}
