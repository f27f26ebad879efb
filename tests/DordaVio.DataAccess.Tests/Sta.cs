using System;
using System.Threading;
using Xunit;

namespace DordaVio.DataAccess.Tests
{
	/// <summary>
	/// The data access objects must be made on a thread with apartment state STA. The removable storage, Ethernet,
	/// code loader and shell tests compile this file too.
	/// </summary>
	internal static class Sta
	{
		public static void Run(Action action, int seconds = 30)
		{
			Exception failure = null;
			Thread thread = new Thread(() =>
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					failure = e;
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			Assert.True(thread.Join(TimeSpan.FromSeconds(seconds)), "The test did not finish in time.");
			if (failure != null)
			{
				throw new Exception(failure.Message, failure);
			}
		}
	}
}
