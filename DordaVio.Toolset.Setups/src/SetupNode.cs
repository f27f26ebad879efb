#pragma warning disable CA1033
namespace DordaVio.Toolset.Setups {
  using System;
  using System.ComponentModel;
  using System.Linq;
  using System.Linq.Expressions;
  using System.IO;
  using System.Collections.Generic;

  using DordaVio.Diagnostics;
  using DordaVio.Toolset.Setups.Channels;
  using DordaVio.Toolset.Setups.Comparison;
  using DordaVio.Toolset.Setups.Nodes;
  using DordaVio.Toolset.Setups.Properties;

  /// <summary>
  /// Base class for all the setup nodes that will be used within a setup.
  /// </summary>
  public abstract class SetupNode : SetupElement, ISetupNode {

    /// <summary>
    /// The current version supported. 
    /// </summary>
    private const int s_currentVersion = 1;

    /// <summary>
    /// Data associated with the debug channels associated with a <see cref="SetupNode"/>.
    /// </summary>
    private static readonly SmartProperty<DebugChannelCollection, SetupNode> s_debugChannels = CreateHiddenProperty<DebugChannelCollection, SetupNode>(new InternalPersistedCollectionData<SetupNode, DebugChannelCollection, Resource>());
    
    /// <summary>
    /// Whether the debug information was enabled the last time the node was loaded from a setup file.
    /// </summary>
    private static readonly SmartProperty<bool, SetupNode> s_isDebugEnabled = CreateProperty<bool, SetupNode>((node) => node.IsDebugEnabled, new InternalPersistedBooleanData<SetupNode>((node, isDebugEnabled) => { node.OnIsDebugEnabledChanged(System.EventArgs.Empty); }));

    private static readonly PropertyChangedEventArgs s_visibilityChangedPropertyChangedArgs = new PropertyChangedEventArgs(nameof(Visibility));
    private static readonly PropertyChangedEventArgs s_isFavoriteChangedPropertyChangedArgs = new PropertyChangedEventArgs(nameof(IsFavorite));

    /// <summary>
    /// Collection of debug channels contained within this node.
    /// </summary>
    private sealed class DebugChannelCollection : SetupElementCollection<Resource, SetupNode> {
      /// <summary>
      /// Initializes a new instance of the <see cref="DebugChannelCollection"/> class.
      /// </summary>
      internal DebugChannelCollection() : base(true) {
      }

      /// <summary>
      /// Adds a new debug channel with the specified parameters.
      /// </summary>
      /// <param name="name">The proposed name for the channel.</param>
      /// <param name="quantity">The <see cref="Quantity"/> for the channel.</param>
      /// <param name="dataType">The data type for the debug channel.</param>
      /// <param name="rate">The rate at which the channel will be sampled.</param>
      /// <exception cref="NotEditableException">Thrown if the collection is <see cref="CollectionData{TSetupElement}.IsReadOnly">read-only</see>.</exception>
      internal void Add(string name, Quantity quantity, DataType dataType, int rate) {
        if (!this.IsReadOnly) {
          using (this.GetUndoToken(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Debug Channel \"{0}\" added", name)))  {
            Resource debugChannel = DebugChannelFactory.Create(name, quantity, dataType, rate);
            debugChannel.Lock();
            this.AddItem(debugChannel);
          }
        }
        else {
          throw new NotEditableException();
        }
      }

      /// <summary>
      /// Adds a new debug channel with the specified parameters.
      /// </summary>
      /// <param name="name">The proposed name for the channel.</param>
      /// <param name="userUnit">The unit of measurement for the channel.</param>
      /// <param name="dataType">The data type for the debug channel.</param>
      /// <param name="rate">The rate at which the channel will be sampled.</param>
      /// <exception cref="NotEditableException">Thrown if the collection is <see cref="CollectionData{TSetupElement}.IsReadOnly">read-only</see>.</exception>
      internal void Add(string name, string userUnit, DataType dataType, int rate) {
        if (!this.IsReadOnly) {
          using (this.GetUndoToken(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Debug Channel \"{0}\" added", name)))  {
            Resource debugChannel = DebugChannelFactory.Create(name, userUnit, dataType, rate);
            debugChannel.Lock();
            this.AddItem(debugChannel);
          }
        }
        else {
          throw new NotEditableException();
        }
      }      

      protected override string GetChildName(Resource item) {
        return item.Name;
      }
    }

    private SetupNodeVisibility m_visibility;

    /// <summary>
    /// Indicates whether the current node is one of the user's favorite nodes.
    /// </summary>
    private bool m_isFavorite;

    /// <summary>
    /// Indicates whether the node has been locked as part of a lock setup operation.
    /// </summary>
    private bool m_isLockedBySetup;

    /// <summary>
    /// Whether the node supports debug channels.
    /// </summary>
    private bool m_supportsDebugChannels;

    /// <summary>
    /// Locking behavior for this setup node as generated by <see cref="RegisterLockingOption"/> and <see
    /// cref="RegisterUserLevelOptions"/>.
    /// </summary>
    private SetupNodeLockingMode m_lockingMode;

    /// <summary>
    /// Locking options for this setup node as generated by <see cref="RegisterLockingOption"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Only needed for <see cref="SetupNodeLockingMode.Configurable"/>.
    /// </para>
    /// </remarks>
    private List<SetupNodeLockingOption> m_lockingOptions;

    /// <summary>
    /// User level options associated with this <see cref="SetupNode"/>
    /// </summary>
    /// <remarks>
    /// <para>
    /// Null if none have been registered.
    /// </para>
    /// </remarks>
    private List<SetupNodeUserLevelOptions> m_userLevelOptions;

    /// <summary>
    /// Indicates the locking mode.
    /// </summary>
    private enum SetupNodeLockingMode {
      /// <summary>
      /// The way the node will be handled when locking the setup is determined by the module implementing <see
      /// cref="SetupLockingNodeModule"/>. If there is no module implementing that locking mode then the node will be treated equivalently to
      /// <see cref="NotLockable"/>.
      /// </summary>
      DeterminedBySetup,

      /// <summary>
      /// The node can be enabled or disabled by the user if it requires locking after a lock setup operation. Nodes registered as
      /// setups and that use this locking mode will appear locked on the setup node list but the user may control whether it is
      /// locked or not by pressing the CTRL key while the item is selected.
      /// </summary>
      Configurable,

      /// <summary>
      /// The node can not be locked. This option can only be selected if no locking configurations or user levels are added.
      /// </summary>
      NotLockable,
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SetupNode"/> class.
    /// </summary>
    protected SetupNode() {
      s_debugChannels.SetValue(this, new DebugChannelCollection());
    }

    /// <summary>
    /// Reads the setup node from the specified reader.
    /// </summary>
    /// <param name="reader">The reader to read from.</param>
    /// <exception cref="PersistenceVersionTooNewException">The persisted version is newer than the supported one.</exception>
    protected override void Deserialize(BinaryReader reader) {
      // The version header is only present when the node supports debug channels, so
      // m_supportsDebugChannels must already be set, normally from the constructor, before
      // reading; otherwise the stream is misread. A newer version is rejected before any base data
      // is consumed.
      if (this.m_supportsDebugChannels && reader.ReadInt32() > s_currentVersion) {
        throw new PersistenceVersionTooNewException(Resources.PersistenceToolsetVersionTooNew);
      }

      // Base data sits between the version header and the debug flag, so this call must stay in
      // the middle to match the layout written by Serialize.
      base.Deserialize(reader);

      if (this.m_supportsDebugChannels) {
        // The debug flag is read last and the channels are then enabled or disabled to match it.
        s_isDebugEnabled.Read(this, reader);
        this.UpdateDebugChannels();
      }
    }

    /// <summary>
    /// Reads the setup node data persisted by the base class only.
    /// </summary>
    /// <param name="reader">The reader to read from.</param>
    protected void Upgrade(BinaryReader reader) {
      // Reads only the base class layout, with no version header and no debug flag. Derived nodes
      // use this for data written before those fields existed.
      base.Deserialize(reader);
    }

    /// <summary>
    /// Writes the setup node to the specified writer.
    /// </summary>
    /// <param name="writer">The writer to write to.</param>
    protected override void Serialize(BinaryWriter writer) {
      // The layout written here is version, then base data, then debug flag, and it must mirror
      // Deserialize exactly. A node without debug channel support writes only the base data.
      if (this.m_supportsDebugChannels) {
        writer.Write(s_currentVersion);
      }

      base.Serialize(writer);

      if (this.m_supportsDebugChannels) {
        s_isDebugEnabled.Write(this, writer);
      }
    }

    /// <summary>
    /// Gets the name of this setup node.
    /// </summary>
    public string Name {
      get {
        return this.GetLocalizedName();
      }
    }

    protected abstract string GetLocalizedName();

    /// <summary>
    /// Gets or sets the visibility of the setup node.
    /// </summary>
    /// <exception cref="NotEditableException">Setting the value of this property fails if the setup is locked and
    /// <see cref="m_lockingMode"/> is not <see cref="SetupNodeLockingMode.Configurable"/>.</exception>
    public SetupNodeVisibility Visibility {
      get { return this.m_visibility; }
      protected set {
        // Once the setup has locked the node, visibility can change only in Configurable mode.
        // DeterminedBySetup and Configurable both set the locked flag, but only Configurable stays
        // editable.
        if (this.m_isLockedBySetup && m_lockingMode != SetupNodeLockingMode.Configurable) {
          throw new NotEditableException();
        }
          
        // Setting the same value raises no event, so subscribers see real changes only.
        if (this.m_visibility != value) {
          this.m_visibility = value;
          this.OnVisibilityChanged(System.EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Raised when the visibility of the setup node changes.
    /// </summary>
    public event System.EventHandler VisibilityChanged;

    /// <summary>
    /// Raises the <see cref="VisibilityChanged"/> event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnVisibilityChanged(System.EventArgs e) {
      if (this.VisibilityChanged != null) {
        this.VisibilityChanged(this, e);
      }

      // The cached args object means each change does not allocate a new PropertyChangedEventArgs.
      this.OnPropertyChanged(s_visibilityChangedPropertyChangedArgs);
    }

    /// <summary>
    /// Gets or sets whether the setup node is one of the user's favorite nodes.
    /// </summary>
    public bool IsFavorite {
      get { return this.m_isFavorite; }
      set {
        // Only a real change raises IsFavoriteChanged and PropertyChanged.
        if (m_isFavorite != value) {
          m_isFavorite = value;
          this.OnIsFavoriteChanged(System.EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Raised when the custom favorite state of the setup node changes.
    /// </summary>
    public event System.EventHandler IsFavoriteChanged;

    /// <summary>
    /// Raises the <see cref="IsFavoriteChanged"/> event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnIsFavoriteChanged(System.EventArgs e) {
      if (this.IsFavoriteChanged != null) {
        this.IsFavoriteChanged(this, e);
      }

      this.OnPropertyChanged(s_isFavoriteChangedPropertyChangedArgs);
    }

    /// <summary>
    /// Called once the setup node has been initialized either from scratch or from a setup file.
    /// </summary>
    protected override void OnInitialized() {
      base.OnInitialized();

      // The lock state is fixed here, once per initialisation, from the setup lock and the mode
      // chosen during construction.
      if (this.Setup.IsLocked) {
        switch (this.m_lockingMode) {
          case SetupNodeLockingMode.DeterminedBySetup: {
              // The field is written directly and the Visibility setter is not used, because the
              // setter would throw once the node counts as locked.
              m_isLockedBySetup = true;

              // Advanced visibility is kept as it is, and any other visibility becomes Locked.
              if (m_visibility != SetupNodeVisibility.Hidden) {
                m_visibility = SetupNodeVisibility.Locked;
                OnVisibilityChanged(System.EventArgs.Empty);
              }

              Lock();
              break;
            }
          case SetupNodeLockingMode.Configurable: {
              // Configurable nodes are flagged as locked but not locked here, so the user can
              // still change their state.
              m_isLockedBySetup = true;
              break;
            }
          case SetupNodeLockingMode.NotLockable: {
              m_isLockedBySetup = false;
              break;
            }
          default:
            throw new UnexpectedEnumValueException(nameof(m_lockingMode), (int)m_lockingMode, typeof(SetupNodeLockingMode));
        }
      } else {
        m_isLockedBySetup = false;
      }

      // This must run after the mode is settled, because RegisterLockingOptions may downgrade
      // Configurable to DeterminedBySetup when no locking node exists. That downgrade only affects
      // later behaviour, because the lock decision above has already been made.
      this.UpdateDebugChannels();
      RegisterLockingOptions();
    }

    /// <summary>
    /// Marks the current node as not lockable. Must be called from within the node constructor.
    /// </summary>
    protected virtual void MarkAsNotLockable() {
      // The mode is read in OnInitialized, so changing it afterwards would have no effect on
      // locking.
      if (this.HasBeenInitialized) {
        throw new System.NotSupportedException("The node can only be set as not lockable while the node is being created");
      }

      // NotLockable and registered locking options exclude each other, and the check is made in
      // both directions (see RegisterLockingOption).
      if (m_lockingMode == SetupNodeLockingMode.Configurable) {
        throw new System.NotSupportedException("A node cannot be marked as not lockable if customized locking functionality has been enabled.");
      }

      m_lockingMode = SetupNodeLockingMode.NotLockable;
    }

    /// <summary>
    /// Ascertains the locking configuration and registers it with the locking node(s) as appropriate.
    /// </summary>
    private void RegisterLockingOptions() {
      SetupLockingNode lockingNode = null;

      switch (m_lockingMode) {
        case SetupNodeLockingMode.Configurable:
        case SetupNodeLockingMode.DeterminedBySetup:
        case SetupNodeLockingMode.NotLockable: {
            if (m_lockingMode == SetupNodeLockingMode.Configurable) {
              // SingleOrDefault throws if the setup holds more than one SetupLockingNode, and
              // gives null if it holds none.
              lockingNode = Setup.SetupNodes.OfType<SetupLockingNode>().SingleOrDefault();

              if (lockingNode != null) {
                lockingNode.AddLockingConfiguration(new SetupNodeLockingConfiguration(this, m_lockingOptions));
              } else {
                Log.Add(Severity.Information, nameof(SetupNode), "In order to use configurable setup locking the SetupLockingNodeModule needs to be added to the device description.");
                // With no locking node, Configurable falls back to DeterminedBySetup so the mode
                // never points at a missing registry.
                m_lockingMode = SetupNodeLockingMode.DeterminedBySetup;
              }
            }

            if (m_userLevelOptions != null) {
              // The lookup may already have been done in the Configurable branch; it is reused so
              // that a second search is avoided.
              if (lockingNode == null) {
                lockingNode = Setup.SetupNodes.OfType<SetupLockingNode>().SingleOrDefault();
              }
              // User level options are silently dropped when no locking node exists.
              if (lockingNode != null) {
                lockingNode.AddUserLevelConfigurations(m_userLevelOptions);
              }
            }

            break;
          }

        default:
          throw new UnexpectedEnumValueException(nameof(m_lockingMode), (int)m_lockingMode, typeof(SetupNodeLockingMode));
      }
    }

    /// <summary>
    /// Registers a new lockable option that can be turned on or off when the user is allowed to configure the node's locked state.
    /// </summary>
    /// <param name="option">The registered lockable options.</param>
    /// <exception cref="ArgumentNullException"><paramref name="option"/> is null.</exception>
    protected void RegisterLockingOption(SetupNodeLockingOption option) {
      if (option == null) {
        throw new ArgumentNullException("option");
      }
      if (this.HasBeenInitialized) {
        throw new NotSupportedException("Locking options can only be added while the node is being created");
      }
      if (m_lockingMode == SetupNodeLockingMode.NotLockable) {
        throw new NotSupportedException("A node cannot be marked as having customized locking functionality if it has also been marked as not lockable.");
      }

      if (this.m_lockingOptions == null) {
        this.m_lockingOptions = new List<SetupNodeLockingOption>();
      }

      this.m_lockingOptions.Add(option);
      // Registering any option switches the node to Configurable mode.
      m_lockingMode = SetupNodeLockingMode.Configurable;
    }

    /// <summary>
    /// Register the user levels that are supported by the node. When implementing this it should be called from the
    /// constructor or OnInitialized method.
    /// </summary>
    /// <param name="options"></param>
    protected void RegisterUserLevelOptions(SetupNodeUserLevelOptions options) {
      if (options == null) {
        throw new ArgumentNullException("options");
      }
      if (this.HasBeenInitialized) {
        throw new NotSupportedException("User level options can only be added while the node is being created");
      }

      // The list stays null until the first registration; RegisterLockingOptions checks for null
      // to mean that none were registered.
      if (m_userLevelOptions == null) {
        m_userLevelOptions = new List<SetupNodeUserLevelOptions>();
      }

      m_userLevelOptions.Add(options);
    }

    /// <summary>
    /// List of types for nodes that this node will be allowed to consume <see
    /// cref="SetupElement.IsHiddenResource">hidden resources</see> from.
    /// </summary>
    private readonly List<Type> m_hiddenResourceSourceNodes = new List<Type>();

    /// <summary>
    /// List of types for resources to which this node has access.
    /// </summary>
    private readonly List<Type> m_hiddenResourceAccessTypes = new List<Type>();

    /// <summary>
    /// Checks whether this node can consume the hidden resource.
    /// </summary>
    /// <param name="hiddenResource">The resource that is being consumed.</param>
    /// <returns></returns>
    internal bool CanConsumeHiddenResource(Resource hiddenResource) {
      // Access is granted when this node owns the resource, when its owner type is registered as a
      // source, or when the resource type is registered for access. The owner lookup must find a
      // SetupNode, because a null owner would fail at GetType.
      SetupNode owningNode = hiddenResource.GetFirstAncestorOfType<SetupNode>(false);
      return (owningNode == this) || m_hiddenResourceSourceNodes.Contains(owningNode.GetType()) || this.HasAccessToHiddenResource(hiddenResource);
    }

    /// <summary>
    /// Registers a node that this node should be allowed to consume <see cref="SetupElement.IsHiddenResource">hidden
    /// resources</see> from.
    /// </summary>
    /// <typeparam name="T">The type of node that should be able to provide hidden resources.</typeparam>
    protected void AddHiddenResourceSourceNode<T>() where T : SetupNode {
      // Owner types are matched exactly with Contains, so subclasses of T are not included.
      this.m_hiddenResourceSourceNodes.Add(typeof(T));
    }

    /// <summary>
    /// Registers a type of resource to which this node needs access.
    /// </summary>
    /// <typeparam name="T">The type of resource to which this node needs access.</typeparam>
    protected void AddHiddenResourceAccess<T>() where T : Resource {
      this.m_hiddenResourceAccessTypes.Add(typeof(T));
    }

    /// <summary>
    /// Ascertains whether the specified hidden resource is accessible from the current node.
    /// </summary>
    /// <param name="hiddenResource">The resource to test.</param>
    /// <returns>True if the resource can be accessed.</returns>
    private bool HasAccessToHiddenResource(Resource hiddenResource) {
      bool returnValue = false;

      if (this.m_hiddenResourceAccessTypes.Any()) {
        // Generally it would be best to avoid doing reflection calls and we could do a lot of caching and
        // optimising here. However in this case it is more straight forward to implement it this way as
        // assuming an average node with no hidden resources this will only iterate over a zero length list as the
        // rest of the loop is not executed when there are no hidden resources.
        Type hiddenResourceType = hiddenResource.GetType();

        foreach (Type allowAccess in m_hiddenResourceAccessTypes) {
          // A resource whose type equals the registered T is matched, as are types derived
          // from it.
          if (hiddenResourceType == allowAccess || hiddenResourceType.IsSubclassOf(allowAccess)) {
            returnValue = true;
            break;
          }
        }
      }

      return returnValue;
    }

    /// <summary>
    /// Adds a debug channel to the setup node.
    /// </summary>
    /// <param name="name">The requested name for the channel.</param>
    /// <param name="quantity">The <see cref="Quantity"/> for the channel.</param>
    /// <param name="dataType">The data type for the debug channel.</param>
    /// <param name="rate">The rate at which the channel will be sampled.</param>
    /// <exception cref="InvalidSetupNameException"><paramref name="name"/> is the empty string.</exception>
    /// <exception cref="NotEditableException"><see cref="SetupElement.IsLockedByParent"/> indicates that the current setup
    /// element is locked by the parent.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="name"/>, <paramref name="quantity"/> or <paramref
    /// name="rate"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">One of the values specified is not valid.</exception>
    protected void AddDebugChannel(string name, Quantity quantity, DataType dataType, int rate) {
      // The add happens first, so a failed add leaves support unset. A successful add also enables
      // the version header in Serialize and Deserialize.
      s_debugChannels.GetValue(this).Add(name, quantity, dataType, rate);
      this.SupportsDebugChannels();
    }

    /// <summary>
    /// Adds a debug channel to the setup node.
    /// </summary>
    /// <param name="name">The requested name for the channel.</param>
    /// <param name="userUnit">The unit of measurement for the channel.</param>
    /// <param name="dataType">The data type for the debug channel.</param>
    /// <param name="rate">The rate at which the channel will be sampled.</param>
    /// /// <exception cref="InvalidSetupNameException"><paramref name="name"/> is the empty string.</exception>
    /// <exception cref="NotEditableException"><see cref="SetupElement.IsLockedByParent"/> indicates that the current
    /// setup element is locked by the parent</exception>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is null</exception>
    protected void AddDebugChannel(string name, string userUnit, DataType dataType, int rate) { 
      s_debugChannels.GetValue(this).Add(name, userUnit, dataType, rate);
      this.SupportsDebugChannels();
    }

    /// <summary>
    /// Stores whether the node has been configured to support debug channels.
    /// </summary>
    protected void SupportsDebugChannels() {
      this.m_supportsDebugChannels = true;
    }

    /// <summary>
    /// Gets or sets whether the debug information associated with the setup node is enabled.
    /// </summary>
    /// <exception cref="NotSupportedException">The setup node does not support debug information.</exception>
    /// <exception cref="NotEditableException"><see cref="SetupElement.LockedByParent"/> indicates the current setup element is
    /// locked by its parent and this value cannot be edited.</exception>
    public bool IsDebugEnabled {
      get { return s_isDebugEnabled.GetValue(this); }
      set {
        // SupportsDebug needs both the support flag and at least one channel, so calling
        // SupportsDebugChannels alone is not enough to allow setting this.
        if (!this.SupportsDebug) {
          throw new NotSupportedException();
        }
        if (LockedByParent) {
          throw new NotEditableException();
        }

        // The value change and the channel update share one undo token, so undo restores both
        // together.
        using (this.GetUndoToken(Resources.IsDebugEnabledUndoToken)) {
          s_isDebugEnabled.SetValue(this, value);
          this.UpdateDebugChannels();
        }
      }
    }

    /// <summary>
    /// Called when the current node's <see cref="IsDebugEnabled"/> property changes value.
    /// </summary>
    public event System.EventHandler IsDebugEnabledChanged;

    /// <summary>
    /// Raises the <see cref="IsDebugEnabledChanged"/> event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnIsDebugEnabledChanged(System.EventArgs e) {
      if (this.IsDebugEnabledChanged != null) {
        this.IsDebugEnabledChanged(this, e);
      }
    }

    /// <summary>
    /// Gets whether the debug information has been enabled.
    /// </summary>
    public bool SupportsDebug {
      // Both conditions are required; with an empty channel collection this gives false even when
      // support was declared.
      get { return this.m_supportsDebugChannels && s_debugChannels.GetValue(this).Any(); }
    }

    /// <summary>
    /// Updates whether the debug channels are enabled and connected to the setup.
    /// </summary>
    private void UpdateDebugChannels() {
      if (this.IsDebugEnabled) {
        s_debugChannels.Enable(this);
      }
      else {
        s_debugChannels.Disable(this);
      }
    }

    /// <summary>
    /// Gets a string that contains a separator that will be used to represent any instance that may be created due to a scan
    /// functionality that may be present within the setup node.
    /// </summary>
    /// <value>The scanning separator.</value>
    public static string Separator {
      get { return ItemSeparator; }
    }

    /// <summary>
    /// Gets a string that contains a separator that will be used to represent any instance that may be created due to a scan
    /// functionality that may be present within the setup node.
    /// </summary>
    /// <value>The scanning separator.</value>
    public override string InstanceSeparator {
      get { return SetupNode.Separator; }
    }

    /// <summary>
    /// Gets the item separator.
    /// </summary>
    /// <value>The item separator.</value>
    protected static string ItemSeparator {
      // "?" separates scan instances, and NodeSeparator "\\" separates nodes in a path.
      get { return "?"; }
    }

    /// <summary>
    /// Gets the node separator.
    /// </summary>
    /// <value>The node separator.</value>
    protected static string NodeSeparator {
      get { return "\\"; }
    }

    /// <summary>
    /// Gets whether the setup node has unsaved changes.
    /// </summary>
    public bool HasUnsavedChanges {
      get {
        // This hides the base property rather than overriding it, so it exists to expose the value
        // through ISetupNode.
        return base.HasUnsavedChanges;
      }
    }

    /// <summary>
    /// Fires whenever the setup node see <see cref="HasUnsavedChanges"/> gets modified.
    /// </summary>
    public event System.EventHandler HasUnsavedChangesChanged;

    /// <summary>
    /// Raises the <see cref="HasUnsavedChangesChanged"/> event.
    /// </summary>
    /// <param name="args">The event arguments.</param>
    protected override void OnHasUnsavedChangesChanged(System.EventArgs args) {
      // The base handler runs before this node's own subscribers.
      base.OnHasUnsavedChangesChanged(args);

      if (this.HasUnsavedChangesChanged != null) {
        this.HasUnsavedChangesChanged(this, args);
      }
    }

    /// <summary>
    /// Gets the setup node type.
    /// </summary>
    /// <value>The type.</value>
    public Guid SetupNodeType {
      get { return this.NodeType; }
    }

    protected abstract Guid NodeType { get; }

    /// <summary>
    /// Generate a preview renderer for the node. Intended to be called by the node collection.
    /// </summary>
    /// <returns>Properly initialised preview renderer or null if none is possible</returns>
    /// <remarks>Results in a call to the overridable <see cref="GenerateRenderer"/></remarks>
    internal Renderer InternalGenerateRenderer() {
      return GenerateRenderer();
    }

    /// <summary>
    /// Implement to provide a preview renderer for the node to represent its behaviour.
    /// </summary>
    /// <returns>Properly initialised preview renderer or null if none is possible</returns>
    protected virtual Renderer GenerateRenderer() {
      return null;
    }

    /// <summary>
    /// Implement to provide a hash to control the client-side caching of the
    /// PreviewDiagram for comparison reports.
    /// 
    /// Typically this will encapsulate anything that would affect how the
    /// preview will be rendered in the comparison process.
    /// 
    /// If the hash doesn't change then the PreviewDiagrams will be cached by the
    /// comparison and no new preview elements are needed.
    /// </summary>
    /// <returns>An override to control the cache else null to trigger default caching</returns>
    protected virtual string GenerateReportHash() {
      return null;
    }
  }
}
