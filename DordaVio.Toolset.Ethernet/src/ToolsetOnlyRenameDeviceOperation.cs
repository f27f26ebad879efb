/*
 * A rename operation whose step can be set from outside through UpdateStep.
 */
namespace DordaVio.Toolset.Ethernet
{
	public class ToolsetOnlyRenameDeviceOperation : RenameDeviceOperation
	{
		//-------------------------------------------------------------------------
		#region Public methods

		public ToolsetOnlyRenameDeviceOperation(string name)
			: base(name)
		{ }

		/// <summary>
		/// Sets the inherited Step directly, with no check.
		/// </summary>
		public void UpdateStep(RenameDeviceStep step)
		{
			Step = step;
		}

		#endregion // Public methods

	} // class ToolsetOnlyRenameDeviceOperation

} // namespace DordaVio.Toolset.Ethernet
