/*
 * Carries a required channel name and a start and end value as read-only event data; a null, empty
 * or whitespace name is rejected when the object is built.
 */
using System;

namespace DordaVio.DataAccess
{
	public sealed class ChannelDataChangedArgs : EventArgs
	{
		private string m_name;
		private long m_start;
		private long m_end;

		public ChannelDataChangedArgs(string name, long start, long end)
		{
			m_name = name;
			m_start = start;
			m_end = end;

			// An empty or whitespace-only name also raises ArgumentNullException here, not only a
			// null one.
			if (String.IsNullOrWhiteSpace(name))
			{
				throw new ArgumentNullException("name");
			}
		}

		#region Public Properties
		public string Name
		{
			get
			{
				return m_name;
			}
		}

		public long Start
		{
			get
			{
				return m_start;
			}
		}

		public long End
		{
			get
			{
				return m_end;
			}
		}
		#endregion
	}
}
