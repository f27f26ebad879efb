/*
 * Event data carrying a single settable Boolean flag, CountChanged.
 */
using System;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
	public class TelltaleViewModelValuesChangedEventArgs : EventArgs
	{
		public Boolean CountChanged { get; set; }
	}
}
