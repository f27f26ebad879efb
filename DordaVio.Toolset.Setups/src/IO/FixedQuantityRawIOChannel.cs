/*
 * A fixed-quantity channel that stores no protection flag of its own and reports IsProtected from
 * the Resource it belongs to.
 */
using System;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.IO
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	internal sealed class FixedQuantityRawIOChannel : FixedQuantityChannel
	{
		public FixedQuantityRawIOChannel(string userUnit, int minRate, int maxRate, DataType dataType)
			: base(userUnit, minRate, maxRate, dataType)
		{
		}

		public override bool IsProtected
		{
			get
			{
				return (Parent as Resource).IsProtected;
			}
		}
	}
}
