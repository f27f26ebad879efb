using System;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Data of the <see cref="INotifyDataErrorInfo.ErrorsChanged"/> event: the property whose errors changed, or an empty
	/// name for the element as a whole.
	/// </summary>
	public class DataErrorsChangedEventArgs : EventArgs
	{
		public DataErrorsChangedEventArgs(string propertyName)
		{
			PropertyName = propertyName;
		}

		public string PropertyName { get; }
	}
}
