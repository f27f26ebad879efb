using System;
using System.Collections.Specialized;

namespace DordaVio.Toolset.Setups.Streams
{
	/// <summary>
	/// The buttons of a push button group content: decoded or encoded, as the stream of the packet is.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class PushButtonContentCollection : SetupElementCollection<PushButtonContent, PushButtonGroupContent>
	{
		private readonly IOStreamDirection m_direction;

		internal PushButtonContentCollection(IOStreamDirection direction, Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
			: base(false, onCollectionChanged)
		{
			m_direction = direction;
		}

		/// <summary>Adds a button.</summary>
		public PushButtonContent Add()
		{
			if (IsReadOnly)
				throw new NotEditableException();
			var button = CreateItem();
			using (GetUndoToken(StreamsResources.AddPacketContentUndoToken))
				AddItem(button);
			return button;
		}

		protected override PushButtonContent CreateItem()
		{
			return m_direction == IOStreamDirection.Decode ? (PushButtonContent)new DecodePushButtonContent() : new EncodePushButtonContent();
		}
	}
}
