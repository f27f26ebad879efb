using System;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// Data of a progress notification: the number of steps completed out of a total.
	/// </summary>
	public class ProgressEventArgs : EventArgs
	{
		public ProgressEventArgs(int completed, int total)
		{
			Completed = completed;
			Total = total;
		}

		/// <summary>Gets the number of steps completed.</summary>
		public int Completed { get; protected set; }

		/// <summary>Gets the total number of steps.</summary>
		public int Total { get; }
	}
}
