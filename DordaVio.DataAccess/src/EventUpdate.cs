namespace DordaVio.DataAccess
{
	/// <summary>
	/// Encapsulates information about when to attempt an update.
	/// </summary>
	public sealed class EventUpdate
	{
		/// <summary>
		/// Fields are set only in the constructor, so an instance never changes afterwards.
		/// </summary>
		private string m_name;
		/// <summary>
		/// No unit or epoch is enforced here; the value is kept exactly as passed.
		/// </summary>
		private long m_time;
		
		/// <summary>
		/// Constructs an EventUpdate.
		/// </summary>
		/// <param name="name">The name of the update.</param>
		/// <param name="time">The time to run the update.</param>
		public EventUpdate(string name, long time)
		{
			// The name is stored without checks, so null or empty names are accepted as given.
			m_name = name;
			m_time = time;
		}
		
		/// <summary>
		/// Gets the name of the update.
		/// </summary>
		public string Name
		{
			get { return m_name; }
		}
		
		/// <summary>
		/// Gets the time to run the update.
		/// </summary>
		public long Time
		{
			get { return m_time; }
		}
	}
}
