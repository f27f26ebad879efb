using System;
using System.IO;

namespace DordaVio.Toolset.Setups.Latches
{
	/// <summary>
	/// A latch: on its trigger (a button press or an event, see the derived classes) the device takes the values of
	/// the items' inputs into their latched channels. While in use the latch files its trigger information in the
	/// setup's latch compilation cache.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public abstract class Latch : Resource
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<LatchedItemCollection, Latch> s_items =
			CreateProperty(latch => latch.Items, new InternalPersistedCollectionData<Latch, LatchedItemCollection, LatchedItem>());

		private LatchInformation m_information;
		private LatchKey m_registeredKey;

		protected Latch()
			: base(string.Empty)
		{
			var items = new LatchedItemCollection();
			s_items.SetValue(this, items);
			Channels = new LatchedChannelCollection(items, this);
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.ReadInt32() > s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_items.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_items.Write(this, writer);
		}

		/// <summary>Gets the items latched.</summary>
		public LatchedItemCollection Items => s_items.GetValue(this);

		/// <summary>Gets the latched channels of the items.</summary>
		public LatchedChannelCollection Channels { get; }

		public override string TypeName => LatchesResources.LatchTypeName;

		protected override ResourceKey CreateResourceKey() => new LatchKey(Name);

		protected override Type ResourceKeyType => typeof(LatchKey);

		/// <summary>Files the trigger information of the latch in the setup's latch compilation cache (once the latch is in a setup and in use).</summary>
		protected void UpdateInformationCache(LatchInformation information)
		{
			m_information = information;
			UpdateCacheEntry();
		}

		protected override void OnUsageChanged(EventArgs e)
		{
			base.OnUsageChanged(e);
			UpdateCacheEntry();
		}

		protected override void OnNameChanged(EventArgs e)
		{
			base.OnNameChanged(e);
			UpdateCacheEntry();
		}

		private void UpdateCacheEntry()
		{
			if (Setup == null)
				return;
			var cache = Setup.GetCompilationCache<LatchInformationCache, LatchKey>();
			if (m_registeredKey != null && cache != null)
				cache.Remove(m_registeredKey);
			m_registeredKey = null;
			if (InUse && m_information != null)
			{
				if (cache == null)
				{
					cache = new LatchInformationCache();
					Setup.AddCompilationCache(cache);
				}
				m_registeredKey = (LatchKey)Key;
				cache[m_registeredKey] = m_information;
			}
		}
	}
}
