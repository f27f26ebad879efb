using System;
using System.IO;
using Linq = System.Linq.Expressions;
using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups.Channels {
  /// <summary>
  /// Represents a source of a <see cref="T:Channel"/>.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public sealed class ChannelResourceSource : ResourceSource<ChannelKey, ChannelRequirement> {

    /// <summary>
    /// Written first in every serialized stream; Deserialize rejects any stream whose version is
    /// higher than this.
    /// </summary>
    private const int s_currentVersion = 1;

    bool m_unitInformationRequired;
    int? m_preferredRate;


    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelResourceSource"/> class.
    /// </summary>
    public ChannelResourceSource()
      : this(false) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelResourceSource"/> class with a preferred rate supplied on the channel input.
    /// </summary>
    /// <param name="preferredRate">The preferred rate of the source required at the channel input, in Hz.</param>
    public ChannelResourceSource(int preferredRate)
      : this(false, preferredRate) {
    }

    /// <summary>
    /// Changing the validation mode rebuilds the whole source requirement, because the mode is
    /// passed to the ChannelRequirement constructor and cannot be applied afterwards.
    /// </summary>
    KeyValidation m_keyValidation = KeyValidation.None;
    public KeyValidation KeyValidation {
      get { return m_keyValidation; }
      set {
        // Setting the same value does nothing, so the existing requirement object is kept.
        if (value != m_keyValidation) {
          m_keyValidation = value;
          base.SourceRequirement = this.ProvideSourceRequirement();
        }
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelResourceSource"/> class with a preferred rate.
    /// </summary>
    /// <param name="unitInformationRequired"><c>true</c> if unit information needs to be calculated; <see langword="false" /> otherwise.</param>
    /// <param name="preferredRate">The preferred rate of the source required at the channel input, in Hz.</param>
    public ChannelResourceSource(bool unitInformationRequired, int preferredRate) {
      // Zero and negative rates are rejected here; the one-argument constructor leaves the
      // preferred rate null rather than zero.
      if (preferredRate <= 0) {
        throw new ArgumentOutOfRangeException("preferredRate", "Rate must be greater than 0");
      }

      m_unitInformationRequired = unitInformationRequired;
      m_preferredRate = preferredRate;
      // Runs after both fields are set, since ProvideSourceRequirement reads the unit flag and the
      // preferred rate.
      this.InitializeRequirement();
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelResourceSource"/> class.
    /// </summary>
    /// <param name="unitInformationRequired"><c>true</c> if unit information needs to be calculated; <see langword="false" /> otherwise.</param>
    public ChannelResourceSource(bool unitInformationRequired) {
      m_unitInformationRequired = unitInformationRequired;
      this.InitializeRequirement();
    }


    /// <summary>
    /// Creates a new instance of the <see cref="ChannelResourceSource"/> class that is identical to this instance.
    /// </summary>
    /// <returns>
    /// A clone of <see langword="this" />.
    /// </returns>
    public override ResourceSource Clone() {
      // The clone keeps the preferred rate only when one was set, so a source without a rate is
      // not given a rate of zero.
      ChannelResourceSource result = m_preferredRate.HasValue
        ? new ChannelResourceSource(m_unitInformationRequired, m_preferredRate.Value)
        : new ChannelResourceSource(m_unitInformationRequired);
      result.KeyValidation = m_keyValidation;

      if (this.Source != null) {
        // A new key is built from the name, so the clone does not share the key instance with this
        // source.
        result.Source = new ChannelKey(this.Source.Name);
      }

      // Quantity is copied only when unit information is required, because its getter throws
      // otherwise.
      if (m_unitInformationRequired) {
        result.Quantity = this.Quantity;
      }

      return result;
    }


    /// <summary>
    /// Deserializes the element using the specified reader.
    /// </summary>
    /// <param name="reader">A <see cref="T:BinaryReader"/> that is used during deserialization.</param>
    /// <exception cref="T:ArgumentNullException"><paramref name="reader"/> is <see langword="null" />.</exception>
    protected override void Deserialize(BinaryReader reader) {
      if (reader == null) {
        throw new ArgumentNullException("reader");
      }

      // The version is read before the base data, the reverse of nothing: Serialize writes it
      // first, so the order of reads must match the order of writes.
      int version = reader.ReadInt32();
      if (version > s_currentVersion) {
        throw new IOException(PersistenceVersionTooNew);
      }

      base.Deserialize(reader);
      // Quantity is read after the base data, matching the order in Serialize.
      s_quantity.Read(this, reader);

      // Loading sets the quantity without going through the property setter, so the requirement is
      // updated here by hand.
      this.UpdateSourceRequirementQuantity();
    }


    /// <summary>
    /// Serializes this element into the supplied writer.
    /// </summary>
    /// <param name="writer">A <see cref="T:BinaryWriter"/> that is used during serialization.</param>
    /// <exception cref="T:ArgumentNullException"><paramref name="writer"/> is <see langword="null" />.</exception>
    protected override void Serialize(BinaryWriter writer) {
      if (writer == null) {
        throw new ArgumentNullException("writer");
      }

      writer.Write(s_currentVersion);

      base.Serialize(writer);
      s_quantity.Write(this, writer);
    }


    /// <summary>
    /// Raises the <see cref="E:SourceChanged"/> event.
    /// </summary>
    /// <remarks>
    /// Identifies if unit information is required and updates that information appropriately.
    /// </remarks>
    protected override void OnSourceChanged() {
      base.OnSourceChanged();

      // A new source pulls its quantity from the resolved channel; this may throw if the element
      // is locked by its parent.
      this.UpdateUnitInformation(true);
    }

    /// <summary>
    /// Gets the user unit of the channel source.
    /// </summary>
    /// <value>The user unit of the source&#39;s input channel.</value>
    /// <exception cref="InvalidOperationException">Unit information is not required.</exception>
    public string UserUnit {
      get {
        if (!m_unitInformationRequired) {
          throw new InvalidOperationException("Unit information was not requested for this source");
        }
        return m_userUnit;
      }
      private set {
        if (value != m_userUnit) {
          m_userUnit = value;
          // The event fires only when the unit actually changes.
          if (UserUnitChanged != null) {
            UserUnitChanged(this, EventArgs.Empty);
          }
        }
      }
    }
    /// <summary>
    /// Starts empty rather than null, so the getter never returns null before a channel is
    /// resolved.
    /// </summary>
    string m_userUnit = string.Empty;


    /// <summary>
    /// Occurs when the source&#39;s user unit is changed.
    /// </summary>
    public event EventHandler UserUnitChanged;


    /// <summary>
    /// Gets or sets the source&#39;s quantity.
    /// </summary>
    /// <value>The quantity.</value>
    /// <exception cref="NotEditableException">An attempt was made to set the quantity when <see cref="P:SetupElement.LockedByParent"/> is <see langword="true" />.</exception>
    /// <exception cref="InvalidOperationException">Unit information is not required.</exception>
    public Quantity Quantity {
      get {
        if (!m_unitInformationRequired) {
          throw new InvalidOperationException("Unit information was not requested for this source");
        }
        return s_quantity.GetValue(this);
      }
      set {
        // The lock is checked before the undo token is taken, so a rejected change records no undo
        // step.
        if (this.LockedByParent) {
          throw new NotEditableException();
        }
        using (this.GetUndoToken(Resources.UndoToken_SetQuantity)) {
          s_quantity.SetValue(this, value);
          // Done inside the same undo token, so undoing the quantity change also restores the
          // requirement's quantity.
          this.UpdateSourceRequirementQuantity();
        }
      }
    }
    static readonly SmartProperty<Quantity, ChannelResourceSource> s_quantity;
    /// <summary>
    /// The getter is built as an expression tree so the smart property can identify the Quantity
    /// property; the callback raises QuantityChanged whenever the stored value changes.
    /// </summary>
    static ChannelResourceSource() {
      var source = Linq::Expression.Parameter(typeof(ChannelResourceSource), "source");
      var propertyLambda = Linq::Expression.Lambda<Func<ChannelResourceSource, Quantity>>(
        Linq::Expression.Property(source, typeof(ChannelResourceSource).GetMethod("get_Quantity", new Type[0])), source);
      s_quantity = CreateProperty(propertyLambda,
        new EnumData<ChannelResourceSource, Quantity>((element, newQuantity) => { element.OnQuantityChanged(); }));
    }


    /// <summary>
    /// Occurs when the <see cref="P:Quantity"/> of the source is changed.
    /// </summary>
    public event EventHandler QuantityChanged;

    void OnQuantityChanged() {
      if (this.QuantityChanged != null) {
        this.QuantityChanged(this, EventArgs.Empty);
      }
    }


    /// <summary>
    /// Raises the <see cref="ResourceSourceBase.Initialized"/> event.
    /// </summary>
    /// <remarks>
    /// Updates unit information, if required.
    /// </remarks>
    protected override void OnInitialized() {
      base.OnInitialized();

      // Passes false, so initialization refreshes the user unit but keeps the stored quantity.
      this.UpdateUnitInformation(false);
    }


    /// <summary>
    /// Provides a requirement containing the details of this channel requirement.
    /// </summary>
    /// <returns>
    /// A channel requirement representing the details of the source.
    /// </returns>
    protected override ChannelRequirement ProvideSourceRequirement() {
      var result = new ChannelRequirement(m_keyValidation, FixedRequirements.None);
      if (m_unitInformationRequired) {
        result.QuantityConstraintApplies = true;
      }
      if (m_preferredRate.HasValue) {
        result.PreferredRate = m_preferredRate.Value;
        // The preferred rate is a request only; failing to meet it must not raise an error.
        result.GiveErrorIfFailToMeetPreferredRate = false;
      }
      if (this.Source != null) {
        result.Key = this.Source;
      }
      return result;
    }


    /// <summary>
    /// Updates the specified <paramref name="requirement"/>, based on parameters set for this source.
    /// </summary>
    /// <param name="requirement">A <see cref="T:ResourceRequirement"/> that is to be modified to reflect the definition of this source.</param>
    /// <exception cref="T:ArgumentNullException"><paramref name="requirement"/> is <see langword="null" />.</exception>
    protected override void UpdateSourceRequirement(ChannelRequirement requirement) {
      if (requirement == null) {
        throw new ArgumentNullException("requirement");
      }

      requirement.Key = this.Source;
    }


    void UpdateSourceRequirementQuantity() {
      if (m_unitInformationRequired) {
        var requirement = this.SourceRequirement;
        if (requirement != null) {
          requirement.Quantity = this.Quantity;
        }
      }
    }


    /// <summary>
    /// Raises the <see cref="E:UsageChanged"/> event.
    /// </summary>
    /// <remarks>
    /// If unit information is required and the <see cref="P:ResourceSourceBase.Setup"/> is set, installs handlers for the appropriate events (if necessary).
    /// </remarks>
    /// <param name="e">An <see cref="T:EventArgs"/> that contains the event data.</param>
    protected override void OnUsageChanged(EventArgs e) {
      base.OnUsageChanged(e);

      if (m_unitInformationRequired) {
        // Handlers are attached only while in use, so a source that leaves the setup stops
        // reacting to its resource changes. Each true/false change must come in pairs, or a
        // handler is added twice or left behind.
        if (this.InUse) {
          this.Setup.ResourcesChanged += new EventHandler<ResourcesChangedEventArgs>(Setup_ResourcesChanged);
        }
        else {
          this.Setup.ResourcesChanged -= new EventHandler<ResourcesChangedEventArgs>(Setup_ResourcesChanged);
        }
      }
    }


    void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e) {
      // watch for changes to channel...
      if (e.ContainsType<ChannelKey>()) {
        var key = this.Source;

        if (key != null) {
          // Only added channels are checked; a channel that is removed leaves the last known unit
          // in place.
          foreach (ChannelKey item in e.Added) {
            if (ResourceKeyComparer<ChannelKey>.Default.Equals(key, item)) {
              // Passes false so a channel being added back does not overwrite the quantity the
              // user chose.
              this.UpdateUnitInformation(false);
              break;
            }
          }
        }
      }
    }


    void UpdateUnitInformation(bool updateQuantity) {
      if (m_unitInformationRequired && this.Setup != null && this.Source != null) {
        var channel = this.Setup.ResolveResource<Channel>(this.Source);
        if (channel != null) {
          // Skipped during undo or redo, because the undo system restores the quantity itself and
          // setting it here would add a new undo step.
          if (updateQuantity && !this.Setup.IsPerformingUndoOrRedo) {
            this.Quantity = channel.Quantity;
          }
          this.UserUnit = channel.UserUnit;
        }
      }
    }
  }
}
