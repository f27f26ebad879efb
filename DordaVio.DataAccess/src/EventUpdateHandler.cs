using System.Collections.Generic;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Represents the method that handles an event carrying a list of scheduled updates.
	/// </summary>
	public delegate void EventUpdateHandler(object sender, GenericEventArgs<IList<EventUpdate>> e);
}
