using System;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.IO
{
	/// <summary>
	/// A channel an I/O element provides for its input as measured (a digital state, a pulse count or period): named by
	/// the element, in the unit the element gives, at the rates the input allows. Its protection follows the element.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	internal sealed class RawIOChannel : FixedQuantityChannel
	{
		public RawIOChannel(string name, string userUnit, int minRate, int maxRate, DataType dataType)
			: base(userUnit, minRate, maxRate, dataType)
		{
			Name = name;
		}

		/// <summary>Gets a value indicating whether the channel is protected: it is when the element holding it is.</summary>
		public override bool IsProtected => (Parent as Resource)?.IsProtected ?? false;
	}
}
