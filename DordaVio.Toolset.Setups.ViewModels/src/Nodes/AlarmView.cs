using DordaVio.Toolset.Setups.Alarms;


namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
	[System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public partial class AlarmView
	{
		public AlarmView()
		{
			InitializeComponent();

			// The handler is added on each data context change, so the name box gets focus after
			// the first text change following each new context.
			DataContextChanged += (sender, args) =>
			{
			    txtName.TextChanged += OnTxtNameOnTextChanged;
			};
		} // AlarmView()

		/// <summary>
		/// When the name text first changes, focus the name textbox.
		/// </summary>
		/// <param name="o">   Object that the event applies to. </param>
		/// <param name="eventArgs">   Event information. </param>
		private void OnTxtNameOnTextChanged(object o, System.Windows.Controls.TextChangedEventArgs eventArgs)
		{
			txtName.Focus();
			// Detaching here keeps the focus from being taken again on every keystroke.
			txtName.TextChanged -= OnTxtNameOnTextChanged;
		} // OnTxtNameOnTextChanged()
	} // AlarmView
}
