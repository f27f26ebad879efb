using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Leds
{
	/// <summary>
	/// Represents an LED setup configuration
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class LedConfiguration : Resource, ILedConfiguration
	{
		/// <summary>
		/// Current data version of persisted <see cref="LedConfiguration"/> instances.
		/// </summary>
		private const int s_currentVersion = 3;

		/// <summary>
		/// Rate in Hz for LED evaluation
		/// </summary>
		private const int s_ledEvaluationRate = 10;

		/// <summary>
		/// The hidden property holding the number of LEDs.
		/// </summary>
		private static readonly SmartProperty<int, LedConfiguration> s_ledCount;

		/// <summary>
		/// The public property corresponding to <see cref="Patterns"/>.
		/// </summary>
		private static readonly SmartProperty<LedPatternCollection, LedConfiguration> s_patterns;

		/// <summary>
		/// The hidden property holding the LED color channels.
		/// </summary>
		private static readonly SmartProperty<LedColorChannelCollection, LedConfiguration> s_ledColorChannels;

		/// <summary>
		/// The hidden property holding the LED cluster requirement.
		/// </summary>
		private static readonly SmartProperty<LedClusterRequirement, LedConfiguration> s_ledClusterRequirement;

		/// <summary>
		/// The hidden property holding the channel requirements.
		/// </summary>
		private static readonly SmartProperty<ChannelRequirementCollection<LedConfiguration>, LedConfiguration>
			s_channelRequirements;

		/// <summary>
		/// List of patterns that have been hooked up
		/// </summary>
		private readonly List<LedPattern> m_hookedUpPatterns = new List<LedPattern>();

		/// <summary>
		/// Node identifying this configuration
		/// </summary>
		private LedConfigurationNode m_node;

		/// <summary>
		/// LED cluster
		/// </summary>
		private LedCluster m_cluster;

		/// <summary>
		/// Occurs when the name of the element changed.
		/// </summary>
		public event EventHandler NameChanged;

		/// <summary>
		/// Occurs when the names of the channels have changed.
		/// </summary>
		public event EventHandler ChannelNamesChanged;

		/// <summary>
		/// Gets the name of the setup element.
		/// </summary>
		/// <value>The name of the element.</value>
		public string Name
		{
			get
			{
				return base.Name;
			}

			set
			{
				base.Name = value;
			}
		}

		/// <summary>
		/// Gets the user-presentable name of the type of the concrete setup element instance.
		/// </summary>
		/// <value>The user-presentable name of the element type.</value>
		public override string TypeName
		{
			get
			{
				return LedsResources.LedConfigurationTypeName;
			}
		}

		/// <summary>
		/// Gets the type of key for this resource.
		/// </summary>
		/// <value>The type of key.</value>
		protected override Type ResourceKeyType
		{
			get
			{
				return typeof(LedConfigurationKey);
			}
		}

		/// <summary>
		/// Gets the key to the cluster of LEDs to use.
		/// </summary>
		/// <value>The key.</value>
		public LedClusterKey ClusterKey
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the category of the cluster of LEDs to use.
		/// </summary>
		/// <value>The category.</value>
		public Guid ClusterCategory
		{
			get
			{
				// This is Guid.Empty until the cluster is resolved. The collection's persistence
				// type and the factory's ownership test both depend on it.
				return m_cluster == null ? Guid.Empty : m_cluster.Category;
			}
		}

		/// <summary>
		/// Gets the patterns of the configuration.
		/// </summary>
		/// <value>The patterns.</value>
		public LedPatternCollection Patterns
		{
			get
			{
				return s_patterns.GetValue(this);
			}
		}

		/// <summary>
		/// Gets the names of the channels of the device configuration.
		/// </summary>
		/// <value>The channel names.</value>
		public IEnumerable<string> ChannelNames
		{
			get
			{
				var channels = s_ledColorChannels.GetValue(this);
				// The names are copied into a list. The result is empty before the channels are
				// created.
				return channels == null ? Enumerable.Empty<string>() : channels.Select(c => c.Name).ToList();
			}
		}

		/// <summary>
		/// Gets the node.
		/// </summary>
		/// <value>The node.</value>
		internal LedConfigurationNode Node
		{
			get
			{
				if (m_node == null)
				{
					// The node is taken from Parent on first access and cached. A Parent of
					// another type throws InvalidCastException. A null Parent leaves m_node null,
					// so the next access looks again.
					m_node = (LedConfigurationNode)Parent;
				}

				return m_node;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LedConfiguration"/> class.
		/// </summary>
		/// <param name="clusterName">Name of the cluster.</param>
		public LedConfiguration(string clusterName)
			: base(clusterName)
		{
			ClusterKey = new LedClusterKey(clusterName);
			// The count stays 0 until data is read or the cluster is resolved.
			s_ledCount.SetValue(this, 0);
			s_patterns.SetValue(this, new LedPatternCollection());
			// Collection changes hook each pattern's NameChanged, so renaming a pattern
			// revalidates name uniqueness.
			Patterns.CollectionChanged += Patterns_CollectionChanged;
			// This placeholder requirement has no key or category. ResolveCluster replaces it once
			// the cluster is found.
			s_ledClusterRequirement.SetValue(this, new LedClusterRequirement(KeyValidation.None, FixedRequirements.None));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LedConfiguration"/> class.
		/// </summary>
		/// <param name="clusterName">Name of the cluster.</param>
		/// <param name="reader">The reader.</param>
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		internal LedConfiguration(string clusterName, BinaryReader reader)
			: this(clusterName)
		{
			Deserialize(reader);
		}

		/// <summary>
		/// Deserializes the element from the specified reader.
		/// </summary>
		/// <param name="reader">The reader that provides the data.</param>
		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			// The version is read before anything else. Data newer than s_currentVersion throws an
			// IOException whose message is PersistenceVersionTooNew.
			// LedConfigurationCollection.Import matches that exact text to warn the user instead
			// of failing.
			var dataVersion = reader.ReadInt32();
			if (dataVersion > s_currentVersion)
			{
				throw new IOException(PersistenceVersionTooNew);
			}

			// Version 1 data has no base block. It keeps the base fields and a separately
			// persisted name string, so it is read through DeserializeBase plus an explicit name
			// read.
			if (dataVersion > 1)
			{
				base.Deserialize(reader);
			}
			else
			{
				base.DeserializeBase(reader);
				Name = PersistedStringData<LedConfiguration>.Read(reader);
			}

			if (dataVersion >= 3)
			{
				s_ledCount.Read(this, reader);
			}
			else
			{
				// Data before version 3 carries no LED count, so eight LEDs are assumed.
				s_ledCount.SetValue(this, 8);
			}

			// The pattern collection gets the LED count before its items are read from the stream.
			Patterns.SetLedCount(s_ledCount.GetValue(this));
			s_patterns.Read(this, reader);
		}

		/// <summary>
		/// Serializes the element to the specified writer.
		/// </summary>
		/// <param name="writer">The writer to which to serialize.</param>
		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			// The write order is version, base, LED count, patterns. It must stay in step with the
			// version 3 branch of Deserialize.
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_ledCount.Write(this, writer);
			s_patterns.Write(this, writer);
		}

		/// <summary>
		/// Persists this device configuration to the specified binary writer.
		/// </summary>
		/// <param name="writer">The writer.</param>
		internal void Persist(BinaryWriter writer)
		{
			Serialize(writer);
		}

		/// <summary>
		/// Raises the <see cref="E:NameChanged"/> event.
		/// </summary>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		protected override void OnNameChanged(EventArgs e)
		{
			base.OnNameChanged(e);
			if (NameChanged != null)
			{
				NameChanged(this, e);
			}

			// Channel names are built from the configuration name, so a rename has to rename the
			// channels as well.
			UpdateChannels();
		}

		/// <summary>
		/// Creates the resource key.
		/// </summary>
		/// <returns>A resource key.</returns>
		protected sealed override ResourceKey CreateResourceKey()
		{
			return new LedConfigurationKey(Name);
		}

		/// <summary>
		/// Raises the <see cref="E:ChannelNamesChanged"/> event.
		/// </summary>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		protected virtual void OnChannelNamesChanged(EventArgs e)
		{
			if (ChannelNamesChanged != null)
			{
				ChannelNamesChanged(this, e);
			}
		}

		/// <summary>
		/// Called when the element has been initialized.
		/// </summary>
		protected override void OnInitialized()
		{
			base.OnInitialized();
			ResolveCluster();
			if (m_cluster == null)
			{
				// The subscription stays in place until a matching LedCluster appears.
				// Setup_ResourcesChanged removes it once resolved.
				Setup.ResourcesChanged += Setup_ResourcesChanged;
			}
		}

		/// <summary>
		/// Called when the usage of this resource changed.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that provides the event data</param>
		protected override void OnUsageChanged(EventArgs e)
		{
			base.OnUsageChanged(e);
			if (InUse)
			{
				UpdateRequirements();
			}
		}

		/// <summary>
		/// Raises the <see cref="E:IsRequiredOnSystemChanged"/> event.
		/// </summary>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		protected override void OnIsRequiredOnSystemChanged(EventArgs e)
		{
			base.OnIsRequiredOnSystemChanged(e);
			UpdateRequirements();
		}

		/// <summary>
		/// Updates the requirements of the channels
		/// </summary>
		private void UpdateRequirements()
		{
			if (InUse && m_cluster != null)
			{
				var isRequired = IsRequiredOnSystem;

				// Update channels
				var requirements = s_channelRequirements.GetValue(this);
				if (requirements != null)
				{
					var channels = s_ledColorChannels.GetValue(this);
					if (channels != null)
					{
						// Requirements and channels are indexed by cluster count. CreateChannels
						// builds both with exactly m_cluster.Count entries.
						for (var i = 0; i < m_cluster.Count; ++i)
						{
							// A null key means the channel is not required while the configuration
							// is not required on the system.
							requirements[i].Key = isRequired ? new ChannelKey(channels[i].Name) : null;
						}
					}
				}

				// Update patterns
				foreach (var pattern in Patterns)
				{
					pattern.UpdateRequirements();
				}
			}
		}

		/// <summary>
		/// Handles the ResourcesChanged event of the Setup control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The event data.</param>
		private void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
		{
			if (e.ContainsType<LedClusterKey>())
			{
				ResolveCluster();
			}

			// The handler unsubscribes only after a cluster was found. Otherwise it keeps
			// listening for later resource changes.
			if (m_cluster != null)
			{
				Setup.ResourcesChanged -= Setup_ResourcesChanged;
			}
		}

		/// <summary>
		/// Resolves the cluster.
		/// </summary>
		private void ResolveCluster()
		{
			// Resolution runs at most once with success, and only after initialization. After
			// that, m_cluster is never replaced here.
			if (m_cluster == null && HasBeenInitialized)
			{
				m_cluster = Setup.ResolveResource<LedCluster>(ClusterKey);
				if (m_cluster != null)
				{
					// The resolved cluster's LED count overrides any count read from persisted
					// data.
					s_ledCount.SetValue(this, m_cluster.Count);
					Patterns.SetLedCount(m_cluster.Count);
					Patterns.SetSupportedColors(m_cluster.SupportedColors);
					var clusterRequirement = new LedClusterRequirement(KeyValidation.None, FixedRequirements.None)
					{
						Key = ClusterKey,
						Category = m_cluster.Category,
					};
					s_ledClusterRequirement.SetValue(this, clusterRequirement);
					CreateChannels();
				}
			}
		}

		/// <summary>
		/// Exports the element to the specified writer.
		/// </summary>
		/// <param name="writer">The writer to which to export.</param>
		public void Export(BinaryWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			SetupElementFactory<LedConfiguration>.Export(writer, this);
		}

		/// <summary>
		/// Gets the device color for a color displayed in the UI.
		/// </summary>
		/// <param name="uiColor">Color as displayed in the UI.</param>
		/// <returns>Color that should be applied to the device.</returns>
		internal System.Windows.Media.Color GetDeviceColor(System.Windows.Media.Color uiColor)
		{
			// Without a resolved cluster, every UI colour maps to black.
			return m_cluster == null ? System.Windows.Media.Colors.Black : m_cluster.MapPCColorToDeviceColor(uiColor);
		}

		/// <summary>
		/// Creates the channels of the configuration
		/// </summary>
		private void CreateChannels()
		{
			if (m_cluster != null)
			{
				var channels = new LedColorChannelCollection();
				s_ledColorChannels.SetValue(this, channels);

				var requirements = new ChannelRequirementCollection<LedConfiguration>();
				s_channelRequirements.SetValue(this, requirements);

				// Keys are assigned only when the configuration is both in use and required on the
				// system.
				var isRequired = InUse && IsRequiredOnSystem;

				for (var i = 0; i < m_cluster.Count; ++i)
				{
					// Names are 1-based while the channel index is 0-based. For a configuration
					// named "Dash" on an 8-LED cluster, this gives "Dash LED 1" with index 0 up to
					// "Dash LED 8" with index 7.
					var channelName = Name + " LED " + (i + 1);
					channels.Add(new LedColorChannel(channelName, i));
					var requirement = new ChannelRequirement(
						KeyValidation.None,
						FixedRequirements.None)
					{
						Key = isRequired ? new ChannelKey(channelName) : null,
						PreferredRate = s_ledEvaluationRate,
					};
					requirements.Add(requirement);
				}
			}
		}

		/// <summary>
		/// Updates the channels.
		/// </summary>
		private void UpdateChannels()
		{
			if (HasBeenInitialized && m_cluster != null)
			{
				var channels = s_ledColorChannels.GetValue(this);
				if (channels != null)
				{
					// This uses the same 1-based naming as CreateChannels, and the channel is
					// taken at index i - 1.
					for (var i = 1; i <= m_cluster.Count; ++i)
					{
						var newName = Name + " LED " + i;

						// Never change channel name while performing undo or redo (they are restored, too)
						if (!Setup.IsPerformingUndoOrRedo)
						{
							channels[i - 1].Name = newName;
						}
					}

					// Requirements and the event still run during undo or redo, even though the
					// names themselves are left untouched.
					UpdateRequirements();
					OnChannelNamesChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Handles the CollectionChanged event of the Patterns control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
		private void Patterns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Reset:
					// The list is copied because UnhookPatterns removes entries from
					// m_hookedUpPatterns while iterating.
					UnhookPatterns(new List<LedPattern>(m_hookedUpPatterns));
					HookupPatterns(Patterns);
					break;

				case NotifyCollectionChangedAction.Add:
					if (e.NewItems != null)
					{
						HookupPatterns(e.NewItems.OfType<LedPattern>());
					}

					break;

				case NotifyCollectionChangedAction.Replace:
					if (e.OldItems != null)
					{
						UnhookPatterns(e.OldItems.OfType<LedPattern>());
					}

					if (e.NewItems != null)
					{
						HookupPatterns(e.NewItems.OfType<LedPattern>());
					}

					break;

				case NotifyCollectionChangedAction.Remove:
					if (e.OldItems != null)
					{
						UnhookPatterns(e.OldItems.OfType<LedPattern>());
					}

					break;

				case NotifyCollectionChangedAction.Move:
					// Nothing to do here
					break;

				default:
					// Any action value outside the known set throws.
					throw new UnexpectedEnumValueException("e.Action", (int)e.Action, typeof(NotifyCollectionChangedAction));
			}
		}

		/// <summary>
		/// Hooks up the given patterns
		/// </summary>
		/// <param name="patterns">The patterns.</param>
		private void HookupPatterns(IEnumerable<LedPattern> patterns)
		{
			foreach (var pattern in patterns)
			{
				// The Contains check prevents a pattern from being subscribed twice, for example
				// after a Reset followed by an Add.
				if (!m_hookedUpPatterns.Contains(pattern))
				{
					pattern.NameChanged += pattern_NameChanged;
					m_hookedUpPatterns.Add(pattern);
				}
			}
		}

		/// <summary>
		/// Unhooks the given patterns.
		/// </summary>
		/// <param name="patterns">The patterns.</param>
		private void UnhookPatterns(IEnumerable<LedPattern> patterns)
		{
			foreach (var pattern in patterns)
			{
				if (m_hookedUpPatterns.Contains(pattern))
				{
					pattern.NameChanged -= pattern_NameChanged;
					m_hookedUpPatterns.Remove(pattern);
				}
			}
		}

		/// <summary>
		/// Handles the NameChanged event of the pattern control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void pattern_NameChanged(object sender, EventArgs e)
		{
			// A pattern rename can create or remove a duplicate name, so the unique-name
			// validation is rerun.
			s_patterns.Revalidate(this);
		}

		/// <summary>
		/// Initializes static members of the <see cref="LedConfiguration"/> class.
		/// </summary>
		static LedConfiguration()
		{
			// The change callback for the LED count is empty, so setting the count triggers
			// nothing here.
			s_ledCount = CreateHiddenProperty<int, LedConfiguration>(
				new PersistedIntegerData<LedConfiguration>(
					(configuration, count) =>
						{
						}));
			s_patterns = CreateProperty<LedPatternCollection, LedConfiguration>(
				config => config.Patterns,
				new PersistedCollectionData<LedConfiguration, LedPatternCollection, LedPattern>(
					new ListValidation<LedPattern, LedConfiguration>(
						new AllUniqueValidator<LedPattern, string, LedConfiguration>(
							pattern => pattern.Name, LedsResources.PatternNamesNotUnique))));
			// Channels take no part in undo. This is why UpdateChannels leaves names alone during
			// undo or redo.
			s_ledColorChannels = CreateHiddenProperty<LedColorChannelCollection, LedConfiguration>(
				new SmartCollectionPropertyData<LedConfiguration, LedColorChannelCollection, LedColorChannel>
					{
						ParticipateInUndo = false,
					});
			s_ledClusterRequirement = CreateHiddenProperty<LedClusterRequirement, LedConfiguration>(
				new SmartPropertyData<LedConfiguration, LedClusterRequirement>());
			s_channelRequirements =
				CreateHiddenProperty<ChannelRequirementCollection<LedConfiguration>, LedConfiguration>(
					new SmartCollectionPropertyData<LedConfiguration, ChannelRequirementCollection<LedConfiguration>, ChannelRequirement>());
		}
	}
}
