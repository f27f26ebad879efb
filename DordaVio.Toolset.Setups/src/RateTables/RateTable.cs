namespace DordaVio.Toolset.Setups.RateTables
{
	using DordaVio;
	using DordaVio.Dbc;
	using DordaVio.Toolset.Setups.Channels;
	using DordaVio.Toolset.Setups.IO;
	using DordaVio.Toolset.Setups.Nodes;
	using DordaVio.Toolset.Setups.Validators;
	using DordaVio.Toolset.Setups.ViewModels;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Linq.Expressions;

	/// <summary>
	/// Represents a rate table that controls what data is stored from a channel and how it is stored.
	/// </summary>
	[EditingNode(typeof(ChannelRatesNode))]
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", error: false)]
	public abstract class RateTable : Resource
	{
		/// <summary>
		/// Raise this when the layout written by Serialize changes. Deserialize refuses any larger
		/// number.
		/// </summary>
		private const Int32 s_currentVersion = 1;
		private readonly Dictionary<ChannelKey, Channel> m_channels =
			new Dictionary<ChannelKey, Channel>(ResourceKeyComparer<ChannelKey>.Default);
		private readonly Dictionary<ChannelKey, IMathNodeProvider> m_mathNodeProviders =
			new Dictionary<ChannelKey, IMathNodeProvider>(ResourceKeyComparer<ChannelKey>.Default);

		private static readonly SmartProperty<Boolean, RateTable> s_isEnabled;
		private static readonly SmartProperty<RateTableType, RateTable> s_tableType;
		private static readonly SmartProperty<RateTableConfiguration, RateTable> s_configuration;
		private static readonly SmartProperty<RateEntryCollection, RateTable> s_rateEntries;

		private EventHandler NameChangedHandler;
		private EventHandler BandwidthChangedHandler;
		private EventHandler AvailableBandwidthChangedHandler;
		private EventHandler IsBandwidthExceededChangedHandler;
		private EventHandler HighSpeedBandwidthChangedHandler;
		private EventHandler AvailableHighSpeedBandwidthChangedHandler;
		private EventHandler IsHighSpeedBandwidthExceededChangedHandler;
		private EventHandler TotalAvailableBandwidthChangedHandler;
		private EventHandler IsTotalBandwidthExceededChangedHandler;
		private EventHandler TableTypeChangedHandler;
		private Int32 m_bandwidth;
		private Int32 m_availableBandwidth;
		private Boolean m_isBandwidthExceeded;
		private Int32 m_highSpeedBandwidth;
		private Int32 m_availableHighSpeedBandwidth;
		private Boolean m_isHighSpeedBandwidthExceeded;
		private Int32 m_maximumRate;
		private RateTableRunningSpeed? m_rateTableSpeed;
		private EventHandler RateTableSpeedChangedHandler;
		private static Boolean s_metadataIsProvidingExtraOptimizations;

		private static readonly IEnumerable<RateTableType> s_legacyTableTypes = new RateTableType[]
		{
			default(RateTableType)
		};
		private static readonly PropertyChangedEventArgs s_bandwidthChanged =
			new PropertyChangedEventArgs("Bandwidth");
		private static readonly PropertyChangedEventArgs s_availableBandwidthChanged =
			new PropertyChangedEventArgs("AvailableBandwidth");
		private static readonly PropertyChangedEventArgs s_isBandwidthExceededChanged =
			new PropertyChangedEventArgs("IsBandwidthExceeded");
		private static readonly PropertyChangedEventArgs s_highSpeedBandwidthChanged =
			new PropertyChangedEventArgs("HighSpeedBandwidth");
		private static readonly PropertyChangedEventArgs s_availableHighSpeedBandwidthChanged =
			new PropertyChangedEventArgs("AvailableHighSpeedBandwidth");
		private static readonly PropertyChangedEventArgs s_isHighSpeedBandwidthExceededChanged =
			new PropertyChangedEventArgs("IsHighSpeedBandwidthExceeded");
		private static readonly PropertyChangedEventArgs s_totalAvailableBandwidthChanged =
			new PropertyChangedEventArgs("TotalAvailableBandwidth");
		private static readonly PropertyChangedEventArgs s_isTotalBandwidthExceededChanged =
			new PropertyChangedEventArgs("IsTotalBandwidthExceeded");
		private static readonly PropertyChangedEventArgs s_configurationChanged =
			new PropertyChangedEventArgs("Configuration");

		/// <summary>
		/// Each getter is found by its compiled name, such as get_IsEnabled, through reflection.
		/// Renaming one of these properties makes GetMethod return null, and the failure then
		/// appears when the type is first loaded.
		/// </summary>
		static RateTable()
		{
			ParameterExpression paramExpr = Expression.Parameter(typeof(RateTable), "table");
			Expression<Func<RateTable, Boolean>> getExpr =
				Expression.Lambda<Func<RateTable, Boolean>>(Expression.Property(paramExpr,
					typeof(RateTable).GetMethod("get_IsEnabled", Type.EmptyTypes)), paramExpr);
			s_isEnabled = CreateProperty<Boolean, RateTable>(getExpr,
				new PersistedBooleanData<RateTable>((table, isEnabled) => table.SetIsEnabled(isEnabled)));

			paramExpr = Expression.Parameter(typeof(RateTable), "table");
			Expression<Func<RateTable, RateTableType>> getTypeExpr =
				Expression.Lambda<Func<RateTable, RateTableType>>(Expression.Property(paramExpr,
				typeof(RateTable).GetMethod("get_TableType", Type.EmptyTypes)), paramExpr);
			s_tableType = CreateProperty<RateTableType, RateTable>(getTypeExpr,
				new EnumData<RateTable, RateTableType>((table, tableType) => table.OnTableTypeChanged(EventArgs.Empty)));

			paramExpr = Expression.Parameter(typeof(RateTable), "table");
			s_configuration = CreateProperty<RateTableConfiguration, RateTable>(Expression.Lambda<Func<RateTable,
				RateTableConfiguration>>(Expression.Property(paramExpr, typeof(RateTable).GetMethod("get_Configuration", Type.EmptyTypes)),
				paramExpr), new SetupElementData<RateTable, RateTableConfiguration>());

			paramExpr = Expression.Parameter(typeof(RateTable), "table");
			s_rateEntries = CreateProperty<RateEntryCollection, RateTable>(Expression.Lambda<Func<RateTable,
				RateEntryCollection>>(Expression.Property(paramExpr, typeof(RateTable).GetMethod("get_RateEntries", Type.EmptyTypes)),
				paramExpr), new PersistedCollectionData<RateTable, RateEntryCollection, RateEntry>(new RateTableValidation()));
		}

		private sealed class RateTableValidation : ListValidation<RateEntry, RateTable>
		{
			internal RateTableValidation()
			{
				// Channels are compared with ResourceKeyComparer, so two entries are duplicates
				// whenever that comparer treats their channel keys as equal.
				AddValidator(new AllUniqueValidator<RateEntry, ResourceKey, RateTable>(entry => entry.Channel,
					RateTablesResources.DuplicateChannelsInRateTable,
					(IComparer<ResourceKey>)ResourceKeyComparer<ResourceKey>.Default));
				AddValidator(new BandwidthValidator());

				// Each entry is subscribed only once, even if it is added again. The speed is
				// recomputed on every add, whether or not the entry was already subscribed.
				AddChangeHandler = (entry, table) =>
				{
					EventHandler handler;
					if (!ChangeHandlers.ContainsKey(entry))
					{
						handler = (sender, args) =>
						{
							// The speed is recomputed before revalidation, and revalidation then
							// recomputes the bandwidth through BandwidthValidator.
							table.UpdateRateTableSpeed(table.RateEntries);
							Revalidate(table);
						};
						entry.RateChanged += handler;
						ChangeHandlers.Add(entry, handler);
					}
					table.UpdateRateTableSpeed(table.RateEntries);
				};
				// Removal only detaches the handler. The speed is recomputed by
				// RateEntries_CollectionChanged when the collection raises Remove.
				RemoveChangeHandler = (entry, table) =>
				{
					EventHandler entryHandler;
					if (ChangeHandlers.TryGetValue(entry, out entryHandler))
					{
						entry.RateChanged -= entryHandler;
						ChangeHandlers.Remove(entry);
					}
				};
			}
		}

		/// <summary>
		/// This validator never reports a result. It exists so that every validation of the entries
		/// also refreshes Bandwidth and HighSpeedBandwidth from the items being validated.
		/// </summary>
		private sealed class BandwidthValidator : ListValidator<RateEntry, RateTable>
		{
			[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
				"CA1062:Validate arguments of public methods", MessageId = "0")]
			public override IEnumerable<ValidationResult> Validate(RateTable parent,
				ICollection<RateEntry> items)
			{
				Int32 totalBandwidth;
				Int32 highSpeedBandwidth;
				parent.CalculateBandwidth(items, out totalBandwidth, out highSpeedBandwidth);
				parent.Bandwidth = totalBandwidth;
				parent.HighSpeedBandwidth = highSpeedBandwidth;

				return Enumerable.Empty<ValidationResult>();
			}
		}

		/// <summary>
		/// Creates an instance of the <see cref="RateTable"/> class.
		/// </summary>
		/// <param name="maximumRate">
		/// The maximum sampling rate supported, in hertz.
		/// </param>
		/// <param name="totalAvailableBandwidth">
		/// The total amount of available bandwidth, in hertz.
		/// </param>
		[Obsolete("Use the constructor specifying high-speed bandwidth and the table types that " +
			"are supported by the relevant box code", error: true)]
		protected RateTable(Int32 maximumRate, Int32 totalAvailableBandwidth)
			: this(maximumRate, RateTable.s_legacyTableTypes)
		{
			// The field is assigned directly, so no change event is raised, and high-speed
			// bandwidth stays at 0.
			this.m_availableBandwidth = totalAvailableBandwidth;
		}

		/// <summary>
		/// Creates an instance of the <see cref="RateTable"/> class.
		/// </summary>
		/// <param name="maximumRate">
		/// The maximum sampling rate supported, in hertz.
		/// </param>
		/// <param name="availableBandwidth">
		/// The amount of available standard speed bandwidth, in hertz.
		/// </param>
		/// <param name="availableHighSpeedBandwidth">
		/// The amount of available high speed bandwidth, in hertz.
		/// </param>
		/// <param name="availableTypes">
		/// The list of rate tables supported by the owning box.
		/// </param>
		protected RateTable(Int32 maximumRate, Int32 availableBandwidth, Int32 availableHighSpeedBandwidth,
			IEnumerable<RateTableType> availableTypes)
			: this(maximumRate, availableTypes)
		{
			// The fields are assigned directly, without the range checks or change events of the
			// property setters.
			this.m_availableBandwidth = availableBandwidth;
			this.m_availableHighSpeedBandwidth = availableHighSpeedBandwidth;
		}

		/// <summary>
		/// Creates an instance of the <see cref="RateTable"/> class.
		/// </summary>
		/// <param name="maximumRate">
		/// The maximum sampling rate supported, in hertz.
		/// </param>
		/// <param name="availableTypes">
		/// The list of rate tables supported by the owning box.
		/// </param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		protected RateTable(Int32 maximumRate, IEnumerable<RateTableType> availableTypes)
			: base(String.Empty)
		{
			if (maximumRate <= 0)
			{
				throw new ArgumentOutOfRangeException("maximumRate");
			}
			// An empty list is rejected as well as null, because the first type is needed to build
			// the initial configuration.
			if (availableTypes == null || !availableTypes.Any())
			{
				throw new ArgumentNullException("availableTypes");
			}

			this.m_maximumRate = maximumRate;
			// The collection must exist before its CollectionChanged event can be subscribed on
			// the next line.
			RateTable.s_rateEntries.SetValue(this, new RateEntryCollection());
			RateEntries.CollectionChanged += this.RateEntries_CollectionChanged;

			AvailableTableTypes = availableTypes;
			RateTableType type = availableTypes.First();
			// The configuration is stored before the table type because the type-change callback
			// announces a new Configuration. It has to match the new type by the time that fires.
			RateTable.s_configuration.SetValue(this, CreateConfiguration(type));
			RateTable.s_tableType.SetValue(this, type);
			// New tables always start enabled.
			RateTable.s_isEnabled.SetValue(this, true);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
			"CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Deserialize(BinaryReader reader)
		{
			// Version.
			Int32 version = reader.ReadInt32();
			// Files written with a newer version than this code are rejected. Version 1 and
			// earlier are read with the same layout.
			if (version > RateTable.s_currentVersion)
			{
				throw new IOException(SetupElement.PersistenceVersionTooNew);
			}

			base.Deserialize(reader);
			RateTable.s_isEnabled.Read(this, reader);
			// The table type is read before the configuration because CreateConfiguration needs it
			// to pick the configuration class.
			RateTable.s_tableType.Read(this, reader);
			// The configuration must exist before it gets read, even if it's just a default one.
			RateTable.s_configuration.SetValue(this, CreateConfiguration(RateTable.s_tableType.GetValue(this)));
			RateTable.s_configuration.Read(this, reader);
			// The read order must stay exactly as Serialize writes it: version, base data, enabled
			// flag, table type, configuration, entries.
			RateTable.s_rateEntries.Read(this, reader);

			// Must occur after the read above, so that it gets set based on the persisted value
			SetIsEnabled(RateTable.s_isEnabled.GetValue(this));
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
			"CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Serialize(BinaryWriter writer)
		{
			// Version.
			writer.Write(RateTable.s_currentVersion);
			base.Serialize(writer);
			RateTable.s_isEnabled.Write(this, writer);
			RateTable.s_tableType.Write(this, writer);
			RateTable.s_configuration.Write(this, writer);
			RateTable.s_rateEntries.Write(this, writer);
		}

		internal void Persist(BinaryWriter writer)
		{
			// Gives code elsewhere in this assembly access to the protected Serialize.
			Serialize(writer);
		}

		/// <summary>
		/// Gets all the types of rate tables this box supports.
		/// </summary>
		public IEnumerable<RateTableType> AvailableTableTypes { get; private set; }

		/// <summary>
		/// Gets or sets the name of this <see cref="RateTable"/>.
		/// </summary>
		/// <seealso cref="Resource.Name"/>
		public new String Name
		{
			get
			{
				return base.Name;
			}
			set
			{
				if (!IsEditable)
				{
					throw new NotEditableException();
				}

				base.Name = value;
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event EventHandler NameChanged
		{
			add
			{
				EventHandler eventHandler = NameChangedHandler;
				EventHandler expected;
				// Lock-free subscribe. The combined delegate is swapped in only if no other thread
				// changed the field in the meantime, otherwise the loop retries. The other events
				// use the same pattern.
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref NameChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = NameChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref NameChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="NameChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected override void OnNameChanged(EventArgs e)
		{
			base.OnNameChanged(e);

			if (NameChangedHandler != null)
			{
				NameChangedHandler(this, e);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether or not this <see cref="RateTable"/> should be enabled.
		/// </summary>
		public new Boolean IsEnabled
		{
			get
			{
				return base.IsEnabled;
			}
			set
			{
				if (!IsEditable)
				{
					throw new NotEditableException();
				}

				if (base.IsEnabled != value)
				{
					// The persisted value and the base flag change under one undo token, so both
					// are undone together.
					using (GetUndoToken(RateTablesResources.SetIsEnabledUndoToken))
					{
						s_isEnabled.SetValue(this, value);
						// Both must be set: CanEnable reads the persisted value, while the
						// IsEnabled getter reads the base flag.
						SetIsEnabled(value);
					}
				}
			}
		}

		/// <summary>
		/// Performs application-defined actions when the value of the <see cref="Resource.IsEnabled"/> property
		/// is changing.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnPreviewIsEnabledChanged(EventArgs e)
		{
		}

		internal void SetIsEnabled(Boolean isEnabled)
		{
			base.IsEnabled = isEnabled;
		}

		/// <summary>
		/// Gets a value indicating whether this rate table may be enabled.
		/// </summary>
		protected override Boolean CanEnable
		{
			get
			{
				return RateTable.s_isEnabled.GetValue(this);
			}
		}

		/// <summary>
		/// Raises the <see cref="Resource.IsEnabledChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		/// <seealso cref="OnPreviewIsEnabledChanged(EventArgs)"/>
		protected override void OnIsEnabledChanged(EventArgs e)
		{
			base.OnIsEnabledChanged(e);
			// This hook runs after the base has already raised IsEnabledChanged.
			OnPreviewIsEnabledChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Gets a collection containing the <see cref="RateEntry"/> items that describe each entry in this
		/// <see cref="RateTable"/>.
		/// </summary>
		public RateEntryCollection RateEntries
		{
			get
			{
				return RateTable.s_rateEntries.GetValue(this);
			}
		}

		/// <summary>
		/// Gets all the rate information items from the <see cref="RateEntries"/> collection.
		/// </summary>
		public IEnumerable<RateInformation> RateEntriesInformation
		{
			get
			{
				// This is projected lazily, so each enumeration creates new RateInformation
				// objects from the current entries.
				return RateEntries.Select(entry => new RateInformation(entry.Channel, entry.Rate));
			}
		}

		/// <summary>
		/// Gets the required bandwidth for the channel and rates defined in this collection, in hertz.
		/// </summary>
		public Int32 Bandwidth
		{
			get
			{
				return this.m_bandwidth;
			}
			private set
			{
				if (this.m_bandwidth != value)
				{
					this.m_bandwidth = value;
					OnBandwidthChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event EventHandler BandwidthChanged
		{
			add
			{
				EventHandler eventHandler = this.BandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.BandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.BandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.BandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="BandwidthChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnBandwidthChanged(EventArgs e)
		{
			if (this.BandwidthChangedHandler != null)
			{
				this.BandwidthChangedHandler(this, e);
			}

			OnPropertyChanged(s_bandwidthChanged);
		}

		/// <summary>
		/// Gets or sets the amount of bandwidth available, in hertz.
		/// </summary>
		public Int32 AvailableBandwidth
		{
			get
			{
				return this.m_availableBandwidth;
			}
			protected set
			{
				// Standard bandwidth must be positive. High-speed bandwidth below allows zero.
				if (value <= 0)
				{
					throw new ArgumentOutOfRangeException("value");
				}

				if (this.m_availableBandwidth != value)
				{
					this.m_availableBandwidth = value;
					OnAvailableBandwidthChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event EventHandler AvailableBandwidthChanged
		{
			add
			{
				EventHandler eventHandler = this.AvailableBandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.AvailableBandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.AvailableBandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.AvailableBandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="AvailableBandwidthChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnAvailableBandwidthChanged(EventArgs e)
		{
			if (this.AvailableBandwidthChangedHandler != null)
			{
				this.AvailableBandwidthChangedHandler(this, e);
			}

			OnPropertyChanged(s_availableBandwidthChanged);
			// The obsolete combined-bandwidth notification is raised as well, so listeners to the
			// total still see changes.
			OnTotalAvailableBandwidthChanged(e);
		}

		/// <summary>
		/// Gets whether or not the <see cref="RateTable.Bandwidth"/> property exceeds the <see cref="RateTable.AvailableBandwidth"/> property.
		/// </summary>
		public Boolean IsBandwidthExceeded
		{
			get
			{
				return this.m_isBandwidthExceeded;
			}
			protected set
			{
				if (this.m_isBandwidthExceeded != value)
				{
					this.m_isBandwidthExceeded = value;
					OnIsBandwidthExceededChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event EventHandler IsBandwidthExceededChanged
		{
			add
			{
				EventHandler eventHandler = this.IsBandwidthExceededChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.IsBandwidthExceededChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.IsBandwidthExceededChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.IsBandwidthExceededChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="IsBandwidthExceededChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnIsBandwidthExceededChanged(EventArgs e)
		{
			if (this.IsBandwidthExceededChangedHandler != null)
			{
				this.IsBandwidthExceededChangedHandler(this, e);
			}

			OnPropertyChanged(s_isBandwidthExceededChanged);
			// Any change to either exceeded flag also raises the combined exceeded notification.
			OnIsTotalBandwidthExceededChanged(e);
		}

		/// <summary>
		/// Gets the required high-speed bandwidth for the channel and rates defined in this collection, in hertz.
		/// </summary>
		public Int32 HighSpeedBandwidth
		{
			get
			{
				return this.m_highSpeedBandwidth;
			}
			private set
			{
				if (this.m_highSpeedBandwidth != value)
				{
					this.m_highSpeedBandwidth = value;
					OnHighSpeedBandwidthChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event EventHandler HighSpeedBandwidthChanged
		{
			add
			{
				EventHandler eventHandler = this.HighSpeedBandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.HighSpeedBandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.HighSpeedBandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.HighSpeedBandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="HighSpeedBandwidthChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnHighSpeedBandwidthChanged(EventArgs e)
		{
			if (this.HighSpeedBandwidthChangedHandler != null)
			{
				this.HighSpeedBandwidthChangedHandler(this, e);
			}

			OnPropertyChanged(s_highSpeedBandwidthChanged);
		}

		/// <summary>
		/// Gets or sets the amount of available high-speed bandwidth, in hertz.
		/// </summary>
		public Int32 AvailableHighSpeedBandwidth
		{
			get
			{
				return this.m_availableHighSpeedBandwidth;
			}
			protected set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("value");
				}

				if (this.m_availableHighSpeedBandwidth != value)
				{
					this.m_availableHighSpeedBandwidth = value;
					OnAvailableHighSpeedBandwidthChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event EventHandler AvailableHighSpeedBandwidthChanged
		{
			add
			{
				EventHandler eventHandler = this.AvailableHighSpeedBandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.AvailableHighSpeedBandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.AvailableHighSpeedBandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.AvailableHighSpeedBandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="AvailableHighSpeedBandwidthChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnAvailableHighSpeedBandwidthChanged(EventArgs e)
		{
			if (this.AvailableHighSpeedBandwidthChangedHandler != null)
			{
				this.AvailableHighSpeedBandwidthChangedHandler(this, e);
			}

			OnPropertyChanged(s_availableHighSpeedBandwidthChanged);
			// The obsolete combined-bandwidth notification is raised as well, so listeners to the
			// total still see changes.
			OnTotalAvailableBandwidthChanged(e);
		}

		/// <summary>
		/// Gets whether or not the <see cref="RateTable.HighSpeedBandwidth"/> property exceeds the <see cref="RateTable.AvailableHighSpeedBandwidth"/> property.
		/// </summary>
		public Boolean IsHighSpeedBandwidthExceeded
		{
			get
			{
				return this.m_isHighSpeedBandwidthExceeded;
			}
			protected set
			{
				if (this.m_isHighSpeedBandwidthExceeded != value)
				{
					this.m_isHighSpeedBandwidthExceeded = value;
					OnIsHighSpeedBandwidthExceededChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event EventHandler IsHighSpeedBandwidthExceededChanged
		{
			add
			{
				EventHandler eventHandler = this.IsHighSpeedBandwidthExceededChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.IsHighSpeedBandwidthExceededChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.IsHighSpeedBandwidthExceededChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.IsHighSpeedBandwidthExceededChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="IsHighSpeedBandwidthExceededChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnIsHighSpeedBandwidthExceededChanged(EventArgs e)
		{
			if (this.IsHighSpeedBandwidthExceededChangedHandler != null)
			{
				this.IsHighSpeedBandwidthExceededChangedHandler(this, e);
			}

			OnPropertyChanged(s_isHighSpeedBandwidthExceededChanged);
			OnIsTotalBandwidthExceededChanged(e);
		}

		/// <summary>
		/// Gets or sets the combined amount of available bandwidth, in hertz.
		/// </summary>
		[Obsolete("The individual Bandwidth and HighSpeedBandwidth properties should now be used", error: true)]
		public Int32 TotalAvailableBandwidth
		{
			get
			{
				return AvailableBandwidth + AvailableHighSpeedBandwidth;
			}
			protected set
			{
				// The whole amount goes to standard bandwidth. For example, setting 5000 gives
				// AvailableBandwidth 5000, AvailableHighSpeedBandwidth 0 and a total of 5000.
				AvailableBandwidth = value;
				AvailableHighSpeedBandwidth = 0;
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		[Obsolete("The individual AvailableBandwidthChanged and AvailableHighSpeedBandwidthChanged events " +
			"should now be used", error: true)]
		public event EventHandler TotalAvailableBandwidthChanged
		{
			add
			{
				EventHandler eventHandler = this.TotalAvailableBandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.TotalAvailableBandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.TotalAvailableBandwidthChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.TotalAvailableBandwidthChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="TotalAvailableBandwidthChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnTotalAvailableBandwidthChanged(EventArgs e)
		{
			if (this.TotalAvailableBandwidthChangedHandler != null)
			{
				this.TotalAvailableBandwidthChangedHandler(this, e);
			}

			OnPropertyChanged(s_totalAvailableBandwidthChanged);
		}

		/// <summary>
		/// Gets whether or not either the standard or the high-speed bandwidth is exceeded.
		/// </summary>
		[Obsolete("The individual IsBandwidthExceeded and IsHighSpeedBandwidthExceeded properties " +
			"should now be used", error: true)]
		public Boolean IsTotalBandwidthExceeded
		{
			get
			{
				return IsBandwidthExceeded || IsHighSpeedBandwidthExceeded;
			}
			protected set
			{
				// Only the standard-speed flag is set. The getter still reports true when the
				// high-speed flag alone is set.
				IsBandwidthExceeded = value;
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		[Obsolete("The individual IsBandwidthExceededChanged and IsHighSpeedBandwidthExceededChanged " +
			"events should now be used", error: true)]
		public event EventHandler IsTotalBandwidthExceededChanged
		{
			add
			{
				EventHandler eventHandler = this.IsTotalBandwidthExceededChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.IsTotalBandwidthExceededChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.IsTotalBandwidthExceededChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.IsTotalBandwidthExceededChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="IsTotalBandwidthExceededChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnIsTotalBandwidthExceededChanged(EventArgs e)
		{
			if (this.IsTotalBandwidthExceededChangedHandler != null)
			{
				this.IsTotalBandwidthExceededChangedHandler(this, e);
			}

			OnPropertyChanged(s_isTotalBandwidthExceededChanged);
		}

		/// <summary>
		/// Sets the available bandwidth.
		/// </summary>
		/// <param name="availableBandwidth">
		/// The amount of available standard speed bandwidth, in hertz.
		/// </param>
		/// <param name="availableHighSpeedBandwidth">
		/// The amount of available high speed bandwidth, in hertz.
		/// </param>
		protected void SetAvailableBandwidth(Int32 availableBandwidth, Int32 availableHighSpeedBandwidth)
		{
			// Standard bandwidth is set first. If it is not positive, an exception is thrown and
			// the high-speed value is left unchanged.
			AvailableBandwidth = availableBandwidth;
			AvailableHighSpeedBandwidth = availableHighSpeedBandwidth;
		}

		/// <summary>
		/// Gets or sets the <see cref="RateTableType"/> for this instance.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Occurs when the specified value is not included in the <see cref="RateTable.AvailableTableTypes"/>
		/// collection.
		/// </exception>
		public RateTableType TableType
		{
			get
			{
				return RateTable.s_tableType.GetValue(this);
			}
			set
			{
				if (!IsEditable)
				{
					throw new NotEditableException();
				}
				// Only types passed to the constructor are accepted. The first of them is the type
				// a new table starts with.
				if (!AvailableTableTypes.Contains(value))
				{
					throw new ArgumentOutOfRangeException("value");
				}

				if (value != RateTable.s_tableType.GetValue(this))
				{
					using (GetUndoToken(RateTablesResources.ChangeTableTypeUndoMessage))
					{
						// Same order as in the constructor: the new configuration goes in first,
						// and only then the type that triggers the change notification.
						RateTableConfiguration config;
						config = CreateConfiguration(value);
						RateTable.s_configuration.SetValue(this, config);
						RateTable.s_tableType.SetValue(this, value);
					}
				}
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event EventHandler TableTypeChanged
		{
			add
			{
				EventHandler eventHandler = this.TableTypeChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.TableTypeChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.TableTypeChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.TableTypeChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="TableTypeChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnTableTypeChanged(EventArgs e)
		{
			if (this.TableTypeChangedHandler != null)
			{
				this.TableTypeChangedHandler(this, e);
			}

			// Changing the type replaces the configuration, so bindings on Configuration are told
			// as well.
			OnPropertyChanged(s_configurationChanged);
		}

		/// <summary>
		/// Gets or sets the maximum rate, in Hz, supported by this rate table.
		/// </summary>
		public Int32 MaximumRate
		{
			get
			{
				return this.m_maximumRate;
			}
			protected set
			{
				// The maximum can only be lowered, and only before initialization. For example, a
				// table created with 1000 Hz may be set to 500 Hz, but 2000 Hz throws.
				if (HasBeenInitialized)
				{
					throw new NotSupportedException("Any rate restriction must be set before the rate table is used");
				}
				if (value > this.m_maximumRate)
				{
					throw new NotSupportedException("The new rate must always be less than that provided when the class was created");
				}

				this.m_maximumRate = value;
				// Every existing entry is held to the new limit too.
				foreach (RateEntry entry in RateEntries)
				{
					entry.MaximumRate = value;
				}
			}
		}

		/// <summary>
		/// Gets the running speed for this rate table.
		/// </summary>
		public RateTableRunningSpeed? RateTableSpeed
		{
			get
			{
				return this.m_rateTableSpeed;
			}
			private set
			{
				if (this.m_rateTableSpeed != value)
				{
					this.m_rateTableSpeed = value;
					OnRateTableSpeedChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event EventHandler RateTableSpeedChanged
		{
			add
			{
				EventHandler eventHandler = this.RateTableSpeedChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.RateTableSpeedChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
			remove
			{
				EventHandler eventHandler = this.RateTableSpeedChangedHandler;
				EventHandler expected;
				do
				{
					expected = eventHandler;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref this.RateTableSpeedChangedHandler,
						updated, expected);
				} while (eventHandler != expected);
			}
		}

		/// <summary>
		/// Raises the <see cref="RateTableSpeedChanged"/> event.
		/// </summary>
		/// <param name="e">
		/// An <see cref="EventArgs"/> that contains the event data.
		/// </param>
		protected virtual void OnRateTableSpeedChanged(EventArgs e)
		{
			if (this.RateTableSpeedChangedHandler != null)
			{
				this.RateTableSpeedChangedHandler(this, e);
			}
		}

		/// <summary>
		/// Creates the rate table configuration appropriate for the specified <see cref="RateTableType"/>.
		/// </summary>
		/// <param name="type">
		/// The <see cref="RateTableType"/> for which the configuration should be constructed.
		/// </param>
		/// <returns>
		/// A <see cref="RateTableConfiguration"/> object configured appropriately for the specified
		/// <see cref="RateTableType"/>.
		/// </returns>
		protected virtual RateTableConfiguration CreateConfiguration(RateTableType type)
		{
			switch (type)
			{
				case RateTableType.Continuous:
					return new ContinuousConfiguration();
				case RateTableType.Always:
					return new AlwaysConfiguration();
				case RateTableType.BurstConditions:
					return new BurstConditionsConfiguration();
				case RateTableType.BurstEvents:
					return new BurstEventsConfiguration();
				default:
					throw new UnexpectedEnumValueException("type", (Int32)type, typeof(RateTableType));
			}
		}

		/// <summary>
		/// Gets the rate table configuration.
		/// </summary>
		public RateTableConfiguration Configuration
		{
			get
			{
				return s_configuration.GetValue(this);
			}
		}

		protected override ResourceKey CreateResourceKey()
		{
			// The key is built from the current name, so it follows renames.
			return new RateTableKey(Name);
		}

		/// <summary>
		/// Calculates the bandwidth for this <see cref="RateTable"/>.
		/// </summary>
		/// <param name="items">
		/// The entries to calculate the bandwidth of.
		/// </param>
		/// <param name="standardSpeedBandwidth">
		/// An <see cref="Int32"/> to receive the standard speed bandwidth, in hertz, for this
		/// <see cref="RateTable"/>.
		/// </param>
		/// <param name="highSpeedBandwidth">
		/// An <see cref="Int32"/> to receive the high-speed bandwidth requirements, in hertz,
		/// for this <see cref="RateTable"/>.
		/// </param>
		/// <seealso cref="RateTable.CalculateBandwidth(ICollection{RateEntry})"/>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#")]
		protected virtual void CalculateBandwidth(ICollection<RateEntry> items, out Int32 standardSpeedBandwidth,
			out Int32 highSpeedBandwidth)
		{
			// By default all bandwidth counts as standard speed and high-speed usage is always 0.
			// Derived tables override this to split the two.
			standardSpeedBandwidth = CalculateBandwidth(items);
			highSpeedBandwidth = 0;
		}

		/// <summary>
		/// Calculates the bandwidth, in hertz, required to support the specified items.
		/// </summary>
		/// <param name="items">
		/// The entries to calculate the bandwidth of.
		/// </param>
		/// <returns>
		/// The required bandwidth, in hertz, for the specified items.
		/// </returns>
		/// <seealso cref="RateTable.CalculateBandwidth(ICollection{RateEntry}, out Int32, out Int32)"/>
		protected abstract Int32 CalculateBandwidth(ICollection<RateEntry> items);

		/// <summary>
		/// Gets a value indicating whether or not this <see cref="RateTable"/> can be deleted by the user.
		/// </summary>
		public override sealed bool IsProtected
		{
			get
			{
				// Rate tables are never protected from deletion, and derived classes cannot change
				// that.
				return false;
			}
		}

		protected override Type ResourceKeyType
		{
			get
			{
				return typeof(RateTableKey);
			}
		}

		protected override void OnInitialized()
		{
			base.OnInitialized();

			// We have to cause a rate table speed evaluation in case we're not being created interactively.
			UpdateRateTableSpeed(RateEntries);
		}

		protected override void OnUsageChanged(EventArgs e)
		{
			base.OnUsageChanged(e);

			// Subscriptions exist only while the table is in use. Each InUse change must be
			// matched by the opposite branch, or the handlers are left attached.
			if (InUse)
			{
				Setup.ResourcesChanged += Setup_ResourcesChanged;
				// Dictionary.Add throws if two channels share a name, or if this runs again before
				// UnhookChannels has cleared the maps.
				HookupChannels();
				Setup.Revalidate(this);
			}
			else
			{
				Setup.ResourcesChanged -= Setup_ResourcesChanged;
				UnhookChannels();
			}
		}

		private void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
		{
			if (e.ContainsType<ChannelKey>())
			{
				// The entries are revalidated on any channel change, whether or not a tracked
				// channel is involved, because the missing and duplicate checks depend on which
				// channels exist.
				RateTable.s_rateEntries.Revalidate(this);

				bool requiresRevalidation = false;
				if (e.Removed != null)
				{
					// Removals are handled before additions, so a key that is removed and added in
					// the same event ends up hooked to the newly resolved object.
					foreach (ChannelKey removedKey in e.Removed)
					{
						Channel channel;
						if (m_channels.TryGetValue(removedKey, out channel))
						{
							channel.DataTypeChanged -= channel_DataTypeChanged;
							channel.RatesChanged -= channel_RatesChanged;
							m_channels.Remove(removedKey);
							requiresRevalidation = true;
						}

						IMathNodeProvider mathNodeProvider;
						if (m_mathNodeProviders.TryGetValue(removedKey, out mathNodeProvider))
						{
							mathNodeProvider.MustBeEvaluatedOnSystemChanged -= mathNodeProvider_MustBeEvaluatedOnSystemChanged;
							m_mathNodeProviders.Remove(removedKey);
							requiresRevalidation = true;
						}
					}
				}

				if (e.Added != null)
				{
					foreach (ChannelKey addedKey in e.Added)
					{
						if (!m_channels.ContainsKey(addedKey))
						{
							var resolved = Setup.ResolveResource(addedKey) as Channel;
							if (resolved != null)
							{
								resolved.DataTypeChanged += channel_DataTypeChanged;
								resolved.RatesChanged += channel_RatesChanged;
								m_channels.Add(addedKey, resolved);
								requiresRevalidation = true;
							}
						}

						if (!m_mathNodeProviders.ContainsKey(addedKey))
						{
							// One resource can be both a Channel and an IMathNodeProvider, so it
							// is tracked in both maps.
							var resolved = Setup.ResolveResource(addedKey) as IMathNodeProvider;
							if (resolved != null)
							{
								resolved.MustBeEvaluatedOnSystemChanged += mathNodeProvider_MustBeEvaluatedOnSystemChanged;
								m_mathNodeProviders.Add(addedKey, resolved);
								requiresRevalidation = true;
							}
						}
					}
				}

				// This table is handed back to the event only when its tracked channels or
				// providers actually changed.
				if (requiresRevalidation)
				{
					e.Add(this);
				}
			}
		}

		/// <summary>
		/// Determines the channels' rates based on this rate table's rates.
		/// </summary>
		/// <returns>
		/// A <see cref="IEnumerable{RateInformation}"/> providing the channel rate information.
		/// </returns>
		[Obsolete("Use OptimizeChannelRates", true)]
		public IEnumerable<RateInformation> DetermineChannelRates(
			Boolean alwaysAddMathChannelInputs)
		{
			// Each entry is passed at its own rate, with the math-channel rule given by the
			// caller.
			return OptimizeChannelRates(RateEntries.Select(entry =>
				new RateInformation(entry.Channel, entry.Rate)),
				alwaysAddMathChannelInputs);
		}

		/// <summary>
		/// Optimizes the rates of the specified channels: math channels that need not be evaluated on the system
		/// may be dropped, with their inputs raised to the rates they need.
		/// </summary>
		/// <param name="items">
		/// The channel rates to optimize.
		/// </param>
		/// <param name="alwaysAddMathChannelInputs">
		/// True to always add the inputs of <see cref="IMathNodeProvider"/>-derived channels, or false to add
		/// them only where the math channel itself is optimized away.
		/// </param>
		/// <returns>
		/// A <see cref="IEnumerable{RateInformation}"/> providing the channel rate information.
		/// </returns>
		public IEnumerable<RateInformation> OptimizeChannelRates(IEnumerable<RateInformation> items,
			Boolean alwaysAddMathChannelInputs)
		{
			// Entries are processed from the highest requested rate down. A channel's first visit
			// therefore sets its rate from its largest direct request, and later, lower requests
			// for the same channel leave it unchanged. For example, requests of 500 Hz and 100 Hz
			// for one channel give 500 Hz, capped at the channel's maximum.
			Dictionary<ChannelKey, RateInformation> optimizedRates = new Dictionary<ChannelKey, RateInformation>(ResourceKeyComparer<ChannelKey>.Default);
			// Caches whether each channel is a math channel that can be optimized away
			Dictionary<ChannelKey, Boolean> isPCMathChannelCache = new Dictionary<ChannelKey, Boolean>(ResourceKeyComparer<ChannelKey>.Default);
			// Process the highest rates first
			foreach (RateInformation rateInfo in items.OrderByDescending(item => item.Rate))
			{
				// If the channel already has an optimized rate, start from that rate
				RateInformation existingRateInfo = null;
				int originalRate;
				// If an earlier math channel already added this channel as one of its inputs, the
				// higher of the rate stored then and the requested rate is carried in. The same
				// RateInformation object is updated in place.
				if (optimizedRates.TryGetValue(rateInfo.Key, out existingRateInfo))
				{
					originalRate = Math.Max(existingRateInfo.Rate, rateInfo.Rate);
				}
				else
				{
					originalRate = rateInfo.Rate;
				}

				UprateChannelRates(rateInfo.Key, originalRate, existingRateInfo, optimizedRates, isPCMathChannelCache,
					alwaysAddMathChannelInputs);
			}
			// Math channels that were optimized away are still returned, with a rate of 0. Keys
			// that do not resolve to a Channel are left out of the result altogether.
			return optimizedRates.Values;
		}

		/// <summary>
		/// Records the rate for one channel and, for math channels, goes down through their inputs.
		/// The rateInfo argument is the object already stored in optimizedRates for this key, or
		/// null when the key has not been seen yet.
		/// </summary>
		private void UprateChannelRates(ChannelKey key, int rate, RateInformation rateInfo,
			Dictionary<ChannelKey, RateInformation> optimizedRates, Dictionary<ChannelKey, bool> isPCMathChannelCache,
			Boolean alwaysAddMathChannelInputs)
		{
			Channel channel = Setup.ResolveResource(key) as Channel;
			if (channel != null)
			{
				IMathNodeProvider mathChannel = channel as IMathNodeProvider;
				Boolean isOptimizablePCMathChannel;
				// The decision is cached per key from the rate given at the channel's first visit.
				// Later visits at other rates reuse it, even though the high-speed test in
				// CanBeOptimizedAway depends on the rate.
				if (!isPCMathChannelCache.TryGetValue(key, out isOptimizablePCMathChannel))
				{
					// A math channel that need not be evaluated on the system may be optimized away
					isOptimizablePCMathChannel = (mathChannel != null)
						&& !mathChannel.MustBeEvaluatedOnSystem()
						&& CanBeOptimizedAway(channel, rate > ChannelRequirement.MaximumAllowedSynchronousRate);
					isPCMathChannelCache.Add(key, isOptimizablePCMathChannel);
				}
				int optimizedRate;
				if (isOptimizablePCMathChannel)
				{
					// Zero marks a math channel that the system does not need to compute. Its
					// inputs are recorded instead below.
					optimizedRate = 0;
				}
				else if (rate > channel.MaximumRate)
				{
					// A rate above the channel's own maximum is capped. For example, a 2000 Hz
					// request on a channel with a 1000 Hz maximum is stored as 1000 Hz.
					optimizedRate = channel.MaximumRate;
				}
				else
				{
					optimizedRate = rate;
				}

				if (rateInfo == null)
				{
					rateInfo = new RateInformation(key);
					optimizedRates.Add(key, rateInfo);
					rateInfo.Rate = optimizedRate;
				}
				// An existing rate is only ever raised
				else if (optimizedRate > rateInfo.Rate)
				{
					rateInfo.Rate = optimizedRate;
				}

				// Optimized math channels, or all math channels when requested, pass their rates on to their inputs
				if (isOptimizablePCMathChannel || (alwaysAddMathChannelInputs && mathChannel != null))
				{
					// mathChannel cannot be null here, because a channel only counts as
					// optimizable when mathChannel is not null.
					foreach (var consumedChannel in mathChannel.ConsumedChannelsAndRates)
					{
						// An input never needs a higher rate than its consumer
						int trimmedRate = consumedChannel.Value < rate ? consumedChannel.Value : rate;
						RateInformation consumedOptimizedRateInfo = null;
						optimizedRates.TryGetValue(consumedChannel.Key, out consumedOptimizedRateInfo);
						// The input's existing entry, if any, is passed so its rate can only rise.
						UprateChannelRates(consumedChannel.Key, trimmedRate, consumedOptimizedRateInfo,
							optimizedRates, isPCMathChannelCache, alwaysAddMathChannelInputs);
					}
				}
			}
		}

		/// <summary>
		/// Returns true in three cases. The first is when no requirement needs the channel on the
		/// system. The second is when extra optimizations are switched on and only requirements
		/// under math nodes need it. The third is when the rate is high speed, or an Input consumes
		/// the channel, and a high-speed rate table consumes it as well.
		/// </summary>
		private bool CanBeOptimizedAway(Channel channel, bool isHighSpeed)
		{
			bool canOptimize = false;

			// Nothing requires it on the system
			if (!channel.IsRequiredOnSystem)
			{
				canOptimize = true;
			}
			// Only math channels require it on the system
			else if (s_metadataIsProvidingExtraOptimizations)
			{
				// True when no requirement outside a math-node ancestor chain keeps the channel on
				// the system.
				if (!Setup.ContainsRequirementForResource(channel,
					(requirement) => requirement.IsRequiredOnSystem &&
						!requirement.Parent.GetAncestors(true).OfType<IMathNodeProvider>().Any()))
				{
					canOptimize = true;
				}
			}

			if (!canOptimize)
			{
				ChannelKey key = new ChannelKey(channel.Name);
				// At a high rate, or when required by an input, it may still go if a high-speed rate table consumes it
				if ((isHighSpeed
					|| Setup.ContainsRequirementForResource(channel,
					(requirement) => requirement.Parent.GetAncestors(true).OfType<Input>().Any()))
					&& key.IsConsumedBy<RateTable>(Setup.GetResourceConsumers(key),
					(rateTable) => rateTable.RateTableSpeed == RateTableRunningSpeed.HighSpeed))
				{
					canOptimize = true;
				}
			}

			return canOptimize;
		}

		private void HookupChannels()
		{
			foreach (Channel channel in Setup.GetResolvedResources<Channel>())
			{
				channel.DataTypeChanged += channel_DataTypeChanged;
				channel.RatesChanged += channel_RatesChanged;
				m_channels.Add(new ChannelKey(channel.Name), channel);

				IMathNodeProvider mathNodeProvider = channel as IMathNodeProvider;
				if (mathNodeProvider != null)
				{
					// Math channels are tracked a second time so that a change in whether they
					// must run on the system triggers revalidation.
					mathNodeProvider.MustBeEvaluatedOnSystemChanged += mathNodeProvider_MustBeEvaluatedOnSystemChanged;
					m_mathNodeProviders.Add(new ChannelKey(channel.Name), mathNodeProvider);
				}
			}
		}

		private void UnhookChannels()
		{
			foreach (Channel channel in m_channels.Values)
			{
				channel.DataTypeChanged -= channel_DataTypeChanged;
				channel.RatesChanged -= channel_RatesChanged;
			}
			m_channels.Clear();

			foreach (IMathNodeProvider mathNodeProvider in m_mathNodeProviders.Values)
			{
				mathNodeProvider.MustBeEvaluatedOnSystemChanged -= mathNodeProvider_MustBeEvaluatedOnSystemChanged;
			}
			m_mathNodeProviders.Clear();
		}

		private void channel_DataTypeChanged(object sender, EventArgs e)
		{
			s_rateEntries.Revalidate(this);
		}

		private void channel_RatesChanged(object sender, EventArgs e)
		{
			s_rateEntries.Revalidate(this);
		}

		private void mathNodeProvider_MustBeEvaluatedOnSystemChanged(object sender, EventArgs e)
		{
			s_rateEntries.Revalidate(this);
		}

		protected override void OnValidate()
		{
			base.OnValidate();
			// Disabled tables never report missing channels.
			if (IsEnabled)
			{
				// An empty table passes. A single unresolved channel yields one result for the
				// whole table.
				Boolean success = RateEntries.All(entry => Setup.ResolveResource(entry.Channel) != null);
				if (!success)
				{
					AddError(new ValidationResult(this, MissingChannelsErrorMessage,
						MissingChannelsErrorSeverity));
				}
			}
		}

		/// <summary>
		/// Gets a <see cref="String"/> value describing the error that will occur when this
		/// <see cref="RateTable"/>
		/// has one or more <see cref="Channel"/> objects that does not exist.
		/// </summary>
		protected abstract String MissingChannelsErrorMessage { get; }

		/// <summary>
		/// Gets the severity of the error that will occur when this <see cref="RateTable"/>
		/// has one or more <see cref="Channel"/> objects that does not exist.
		/// </summary>
		protected virtual ValidationSeverity MissingChannelsErrorSeverity
		{
			get
			{
				return ValidationSeverity.Warning;
			}
		}

		/// <summary>
		/// Informs the <see cref="RateTable"/> class that additional optimizations are available from layers
		/// of metadata above this one.
		/// </summary>
		public static void MakeUseOfAdditionalOptimizations()
		{
			// This is a process-wide, one-way switch. It affects every rate table and nothing here
			// turns it off again.
			s_metadataIsProvidingExtraOptimizations = true;
		}

		private void RateEntries_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
					if (e.NewItems != null)
					{
						UpdateRateTableSpeed(RateEntries);
					}
					break;
				case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
					if (e.OldItems != null)
					{
						UpdateRateTableSpeed(RateEntries);
					}
					break;
				case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
					if (e.OldItems != null || e.NewItems != null)
					{
						UpdateRateTableSpeed(RateEntries);
					}
					break;
				case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
				// A Reset, as raised by clearing the collection, is treated as unexpected and
				// throws. Entries therefore have to be removed one at a time.
				default:
					throw new UnexpectedEnumValueException("e.Action", (Int32)e.Action, typeof(System.Collections.Specialized.NotifyCollectionChangedAction));
				// Reordering entries does not change the speed, so Move needs no work.
				case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
					break;
			}
		}

		/// <summary>
		/// Instructs this <see cref="RateTable"/> to update its <see cref="RateTable.RateTableSpeed"/> property.
		/// </summary>
		/// <param name="rateEntries">
		/// The <see cref="IEnumerable{RateEntry}"/> of <see cref="RateEntry"/> items to evaluate for the appropriate speed.
		/// </param>
		private void UpdateRateTableSpeed(IEnumerable<RateEntry> rateEntries)
		{
			// The speed is only evaluated after initialization. OnInitialized catches up on any
			// entries added before then.
			if (HasBeenInitialized)
			{
				// A disabled table keeps whatever speed it last had. RateTableSpeed stays null
				// until the first evaluation.
				if (IsEnabled && rateEntries != null)
				{
					// High speed is chosen when any single entry is strictly above the synchronous
					// limit. An entry exactly at the limit keeps the table at standard speed, and
					// an empty table is standard speed.
					RateTableSpeed = rateEntries.Any(entry =>
						entry.Rate > ChannelRequirement.MaximumAllowedSynchronousRate)
						? RateTableRunningSpeed.HighSpeed : RateTableRunningSpeed.StandardSpeed;
				}
			}
		}
	}
}
