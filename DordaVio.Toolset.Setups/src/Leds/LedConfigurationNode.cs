/*
 * Holds the setup's LED configurations and two hidden pools of derived channels: flashing channels
 * keyed by on and off periods, and condition channels keyed by alarm, bit field, channel
 * comparison or system status. The pool lookups return a matching channel or, when asked, create
 * one, so callers with equal parameters share a single channel, and RemoveUnusedChannels later
 * prunes the ones no longer used. After initialization the node follows the setup's LED clusters
 * through resource change events and is enabled only while at least one tracked cluster is
 * enabled. Serialization writes a version number first, and version 1 data is migrated through a
 * temporary legacy collection built from the registered cluster categories.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Alarms;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Comparison;
using DordaVio.Toolset.Setups.Leds.Conditions;
using DordaVio.Toolset.Setups.Validators;
using DordaVio.Toolset.Setups.SystemStatuses;

namespace DordaVio.Toolset.Setups.Leds {
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core",false)]
  [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
  public class LedConfigurationNode : PersistableSetupNode, ILedConfigurationNode {
    #region MEMBERS
    /// <summary>
    /// Version written by Serialize; Deserialize rejects any higher value and sends version 1 or
    /// lower down the legacy upgrade path.
    /// </summary>
    private const int s_currentVersion = 2;
    /// <summary>
    /// These bounds are only exposed through MinimumExecutionRate and MaximumExecutionRate; nothing
    /// else in this class reads them.
    /// </summary>
    private const int s_minRate = 1;
    private const int s_maxRate = 10;
    /// <summary>
    /// Configurations is the only property Serialize writes; the channel pools and functionality
    /// are hidden properties and are not part of the stream here.
    /// </summary>
    private static readonly SmartProperty<LedConfigurationCollection, LedConfigurationNode>
        s_configurations;
    private static readonly SmartProperty<LedSharedChannelCollection<LedFlashingChannel>, LedConfigurationNode>
        s_flashingChannels;
    private static readonly SmartProperty<LedSharedChannelCollection<LedConditionChannel>, LedConfigurationNode>
        s_conditionChannels;
    private static readonly SmartProperty<CoreFunctionality, LedConfigurationNode>
        s_ledsFunctionality;
    /// <summary>
    /// Clusters whose IsEnabledChanged this node is subscribed to; HookupClusters and
    /// UnhookClusters keep it in step, and it is the sole input to UpdateIsEnabled.
    /// </summary>
    private List<LedCluster> m_clusters = new List<LedCluster>();
    /// <summary>
    /// Non-null only during UpgradeLegacyConfigurationCollection, which sets it back to null when
    /// migration ends.
    /// </summary>
    private static readonly SmartProperty<LegacyLedConfigurationCollection, LedConfigurationNode>
        s_legacyLedConfigurations;
    /// <summary>
    /// Counter for condition channel names; it only increases and is not serialized, so numbering
    /// starts at zero for each new instance.
    /// </summary>
    private int m_nextConditionIndex;
    private static readonly Guid s_nodeType;
    /// <summary>
    /// Static and shared by every node; it must be filled before version 1 data is read, because
    /// the upgrade creates one configuration per entry, and duplicates are not filtered.
    /// </summary>
    private static List<Guid> s_legacyLedConfigurationClusterCategories;
    #endregion


    #region .CTOR
    static LedConfigurationNode() {
      // The validation attached here requires unique configuration names and revalidates when one
      // is renamed.
      s_configurations =
        CreateProperty(
          m => m.Configurations,
          new PersistedCollectionData<LedConfigurationNode, LedConfigurationCollection, LedConfiguration>(
            new LedConfigurationValidation()));

      s_flashingChannels =
        CreateHiddenProperty(
          new SmartCollectionPropertyData<LedConfigurationNode, LedSharedChannelCollection<LedFlashingChannel>, LedFlashingChannel>());
      s_conditionChannels =
        CreateHiddenProperty(
          new SmartCollectionPropertyData<LedConfigurationNode, LedSharedChannelCollection<LedConditionChannel>, LedConditionChannel>());
      s_ledsFunctionality =
        CreateHiddenProperty(
          new SmartPropertyData<LedConfigurationNode, CoreFunctionality>());
      s_legacyLedConfigurations =
        CreateHiddenProperty(
          new SmartCollectionPropertyData<LedConfigurationNode, LegacyLedConfigurationCollection, LedConfiguration>());

      s_nodeType = new Guid("{C0F199EA-0AA8-420C-A9F2-AFCA255747C2}");

      // Starts empty; entries come only from RegisterLegacyConfigurationClusterCategory.
      s_legacyLedConfigurationClusterCategories = new List<Guid>();
    }

    /// <summary>
    /// Every property starts with an empty collection, so the getters do not return null for a new
    /// node; the functionality is fixed to Leds.
    /// </summary>
    internal LedConfigurationNode(bool isFavorite) {
      Visibility = SetupNodeVisibility.ReadOnly;
      IsFavorite = isFavorite;
      s_configurations.SetValue(this, new LedConfigurationCollection());
      s_flashingChannels.SetValue(this, new LedSharedChannelCollection<LedFlashingChannel>());
      s_conditionChannels.SetValue(this, new LedSharedChannelCollection<LedConditionChannel>());
      s_ledsFunctionality.SetValue(this, new CoreFunctionality(CoreFunctionality.Leds));
    }
    #endregion


    #region LedConfigurationValidation
    private sealed class LedConfigurationValidation : ListValidation<LedConfiguration, LedConfigurationNode> {
      public LedConfigurationValidation() {
        AddValidator(
          new AllUniqueValidator<LedConfiguration, string, LedConfigurationNode>(
            module => module.Name,
            LedsResources.ModuleNamesNotUnique));
        AddChangeHandler =
          (configuration, node) => {
            // The ContainsKey check stops a configuration that is added twice from being
            // subscribed twice, which would revalidate twice per rename and leave one handler
            // attached after removal.
            if(!ChangeHandlers.ContainsKey(configuration)) {
              var handler =
                new EventHandler(
                  delegate {
                    Revalidate(node);
                  });
              configuration.NameChanged += handler;
              ChangeHandlers.Add(configuration, handler);
            }
          };
        RemoveChangeHandler =
          (configuration, node) => {
            EventHandler handler;
            // Removing a configuration that was never tracked does nothing.
            if(ChangeHandlers.TryGetValue(configuration, out handler)) {
              configuration.NameChanged -= handler;
              ChangeHandlers.Remove(configuration);
            }
          };
      }
    }
    #endregion


    #region OVERRIDES
    [SuppressMessage(
      "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Deserialize(BinaryReader reader) {
      // Read order must mirror Serialize: version, then base data, then configurations.
      var version = reader.ReadInt32();
      if(version > s_currentVersion) {
        throw new IOException(PersistenceVersionTooNew);
      }
      base.Deserialize(reader);
      if(version > 1) {
        s_configurations.Read(this, reader);
      } else {
        UpgradeLegacyConfigurationCollection(reader);
      }
    }

    [SuppressMessage(
      "Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "The stream is left open by both the writer and reader")]
    private void UpgradeLegacyConfigurationCollection(BinaryReader reader) {
      // The legacy collection is attached to this node as a hidden property and filled with one
      // configuration per registered category before Load reads the stream.
      var collection = new LegacyLedConfigurationCollection();
      s_legacyLedConfigurations.SetValue(this, collection);

      //Create a legacy configuration for each registered cluster category
      foreach(var legacyGuid in s_legacyLedConfigurationClusterCategories) {
        var objectId = legacyGuid;
        var newConfiguration = SetupElementFactory<LedConfiguration>.Create(objectId);
        collection.AddConfiguration(newConfiguration);
      }

      // Load
      collection.Load(reader);

      // Migrate to new format
      foreach(var configuration in collection){
        // Each legacy configuration is persisted to a memory stream and read back through
        // Configurations.AddConfiguration under its cluster key name, so the new collection builds
        // its own entry from those bytes; leaveOpen true keeps the stream usable after the writer
        // is disposed.
        using(var stream = new MemoryStream()) {
          using(var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true)) {
            configuration.Persist(writer);
          }
          // Rewinding is required; otherwise the reader would start at the end of the written
          // bytes and find nothing.
          stream.Position = 0;
          using(var configReader = new BinaryReader(stream, System.Text.Encoding.UTF8, true)) {
            Configurations.AddConfiguration(configuration.ClusterKey.Name, configReader);
          }
        }
      }
      s_legacyLedConfigurations.SetValue(this, null);
    }

    [SuppressMessage(
      "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(BinaryWriter writer) {
      // Version goes first so Deserialize can choose the format before reading anything else.
      writer.Write(s_currentVersion);
      base.Serialize(writer);
      s_configurations.Write(this, writer);
    }
    #endregion


    #region Version1 FORMAT
    //Allows Leds to register their legacy (UPGRADE) cluster categories
    public static void RegisterLegacyConfigurationClusterCategory(Guid legacyClusterCategory){
      // Static registration affects every node and any later load of version 1 data.
      s_legacyLedConfigurationClusterCategories.Add(legacyClusterCategory);
    }
    #endregion


    #region METHODS
    [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "AddLed")]
    public void AddLedConfiguration(Guid clusterCategory) {
      // The undo token makes creation and insertion one undoable step.
      using (GetUndoToken(LedsResources.AddLedConfigurationUndoTokenName)) {
        var newConfiguration = SetupElementFactory<LedConfiguration>.Create(clusterCategory);
        Configurations.AddConfiguration(newConfiguration);
      }
    }

    public void RemoveLedConfiguration(LedConfiguration configuration) {
      using (GetUndoToken(LedsResources.RemoveLedConfigurationUndoTokenName)) {
        Configurations.Remove(configuration);
      }
    }
    #endregion


    /// <summary>
    /// Subscribes to resource changes, hooks the clusters resolved now and then computes IsEnabled;
    /// before this runs m_clusters is empty.
    /// </summary>
    protected override void OnInitialized() {
      base.OnInitialized();
      Setup.ResourcesChanged += Setup_ResourcesChanged;
      HookupClusters(Setup.GetResolvedResources<LedCluster>());
      UpdateIsEnabled();
    }

    private void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e) {
      // Only LED cluster key changes matter here; removals are handled before additions and
      // IsEnabled is recomputed once at the end.
      if(e.ResourceType == typeof(LedClusterKey)) {
        if(e.Removed.Any()) {
          // Clusters are matched to removed keys by building a key from each cluster's name;
          // ToList takes a snapshot because UnhookClusters removes from m_clusters, which the
          // Where query is still enumerating.
          UnhookClusters(m_clusters.Where(c => e.Removed.Contains(new LedClusterKey(c.Name))).ToList());
        }
        if(e.Added.Any()) {
          var addedClusters = new List<LedCluster>();
          foreach(LedClusterKey key in e.Added) {
            // Added keys are resolved through the setup so the actual cluster objects can be
            // subscribed to.
            var cluster = Setup.ResolveResource<LedCluster>(key);
            addedClusters.Add(cluster);
          }
          HookupClusters(addedClusters);
        }
        UpdateIsEnabled();
      }
    }

    private void HookupClusters(IEnumerable<LedCluster> clusters) {
      foreach(var cluster in clusters) {
        cluster.IsEnabledChanged += cluster_IsEnabledChanged;
        m_clusters.Add(cluster);
      }
    }

    private void UnhookClusters(IEnumerable<LedCluster> clusters) {
      foreach(var cluster in clusters) {
        cluster.IsEnabledChanged -= cluster_IsEnabledChanged;
        m_clusters.Remove(cluster);
      }
    }

    private void cluster_IsEnabledChanged(object sender, EventArgs e) {
      UpdateIsEnabled();
    }

    private void UpdateIsEnabled() {
      // The node is enabled whenever at least one hooked cluster is itself enabled. Zero enabled
      // clusters disables it.
      IsEnabled = m_clusters.Any(c => c.IsEnabled);
    }

    protected override string GetLocalizedName() {
      return LedsResources.LedConfigurationNodeName;
    }

    protected override Guid NodeType {
      get { return s_nodeType; }
    }

    #region Configurations Property
    public LedConfigurationCollection Configurations {
      get {
        return s_configurations.GetValue(this);
      }
    }
    #endregion

    #region FlashingChannels Property
    private LedSharedChannelCollection<LedFlashingChannel> FlashingChannels {
      get {
        return s_flashingChannels.GetValue(this);
      }
    }

    /// <summary>
    /// Returns a channel whose on and off periods are exactly equal to the arguments; if none
    /// exists it creates one only when createIfDoesNotExist is true, and otherwise returns null.
    /// </summary>
    internal LedFlashingChannel GetFlashingChannel(TimeSpan onPeriod, TimeSpan offPeriod, bool createIfDoesNotExist) {
      var flashingChannels = FlashingChannels;
      var channel =
        flashingChannels.FirstOrDefault(
          x => (x.OnPeriod == onPeriod) && (x.OffPeriod == offPeriod));
      if(channel == null) {
        if(createIfDoesNotExist) {
          // Periods of 0.5s and 1.5s give "LED Flash 0.5s on 1.5s off"; periods that round to the
          // same tenth, such as 0.26s and 0.34s, produce the same name.
          var name = string.Format(CultureInfo.InvariantCulture, "LED Flash {0:F1}s on {1:F1}s off", onPeriod.TotalSeconds, offPeriod.TotalSeconds);
          channel = new LedFlashingChannel(this, name, onPeriod, offPeriod);
          flashingChannels.Add(channel);
        }
      }
      return channel;
    }

    internal void RemoveFlashingChannel(LedFlashingChannel channel) {
      FlashingChannels.Remove(channel);
    }
    #endregion

    #region ConditionChannels Property
    private string CreateConditionChannelName() {
      var invariant = CultureInfo.InvariantCulture;
      // The counter increments after formatting: the first call gives "LED Condition 0000", the
      // next "LED Condition 0001"; beyond 9999 the number simply widens.
      return string.Format(invariant, "LED Condition {0:0000}", m_nextConditionIndex++);
    }

    internal void RemoveConditionChannel(LedConditionChannel channel) {
      s_conditionChannels.GetValue(this).Remove(channel);
    }

    /// <summary>
    /// Same get-or-create pattern as the flashing lookup; alarms are matched with
    /// ResourceKeyComparer rather than by reference, and null is returned when nothing matches and
    /// creation is off.
    /// </summary>
    internal LedAlarmConditionChannel GetAlarmConditionChannel(AlarmKey alarm, bool createIfDoesNotExist) {
      var conditionChannels = s_conditionChannels.GetValue(this);
      var channel =
        conditionChannels.OfType<LedAlarmConditionChannel>().FirstOrDefault(
          x => ResourceKeyComparer<AlarmKey>.Default.Equals(x.Alarm, alarm));
      if(channel == null) {
        if(createIfDoesNotExist) {
          string name = CreateConditionChannelName();
          channel = new LedAlarmConditionChannel(this, name, alarm);
          conditionChannels.Add(channel);
        }
      }
      return channel;
    }

    /// <summary>
    /// A channel is reused only if input, test, bit field and entry all match; the strings are
    /// compared ordinally with ==.
    /// </summary>
    internal LedBitFieldConditionChannel GetBitFieldConditionChannel(
      ChannelKey input, ConditionTest test, string bitField, string bitFieldEntry,
      bool createIfDoesNotExist) {
      var conditionChannels = s_conditionChannels.GetValue(this);
      var channel =
        conditionChannels.OfType<LedBitFieldConditionChannel>().FirstOrDefault(
          x =>
            ResourceKeyComparer<ChannelKey>.Default.Equals(x.Channel, input) && (x.Test == test) &&
            (x.BitField == bitField) && (x.BitFieldEntry == bitFieldEntry));
      if(channel == null) {
        if(createIfDoesNotExist) {
          string name = CreateConditionChannelName();
          channel = new LedBitFieldConditionChannel(this, name, input, test, bitField, bitFieldEntry);
          conditionChannels.Add(channel);
        }
      }
      return channel;
    }

    /// <summary>
    /// Value uses exact double equality, so 1.0 and 1.0000001 end up as two separate channels.
    /// </summary>
    internal LedChannelConditionChannel GetChannelConditionChannel(
      ChannelKey input, ChpComparisonOperand comparison, double value, bool createIfDoesNotExist) {
      var conditionChannels = s_conditionChannels.GetValue(this);
      var channel =
        conditionChannels.OfType<LedChannelConditionChannel>().FirstOrDefault(
          x =>
            ResourceKeyComparer<ChannelKey>.Default.Equals(x.Channel, input) &&
            (x.Comparison == comparison) && (x.Value == value));
      if(channel == null) {
        if(createIfDoesNotExist) {
          string name = CreateConditionChannelName();
          channel = new LedChannelConditionChannel(this, name, input, comparison, value);
          conditionChannels.Add(channel);
        }
      }
      return channel;
    }

    /// <summary>
    /// Reuses a channel only when system status key, test and state string all match; otherwise
    /// same create-or-null rule as the other lookups.
    /// </summary>
    internal LedSystemStatusConditionChannel GetSystemStatusConditionChannel(
      SystemStatusKey systemStatus, ConditionTest test, string state, bool createIfDoesNotExist) {
      var conditionChannels = s_conditionChannels.GetValue(this);
      var channel =
        conditionChannels.OfType<LedSystemStatusConditionChannel>().FirstOrDefault(
          x =>
            ResourceKeyComparer<SystemStatusKey>.Default.Equals(x.SystemStatus, systemStatus) &&
            (x.Test == test) && (x.State == state));
      if(channel == null) {
        if(createIfDoesNotExist) {
          string name = CreateConditionChannelName();
          channel = new LedSystemStatusConditionChannel(this, name, systemStatus, test, state);
          conditionChannels.Add(channel);
        }
      }
      return channel;
    }

    internal void RemoveUnusedChannels() {
      // Does nothing before initialization or while an undo or redo is running.
      if(HasBeenInitialized && !Setup.IsPerformingUndoOrRedo) {
        // Snapshots with ToList so a channel can remove itself from its pool during the loop.
        foreach(var channel in s_flashingChannels.GetValue(this).ToList()) {
          channel.RemoveChannelIfUnused();
        }
        foreach(var channel in s_conditionChannels.GetValue(this).ToList()) {
          channel.RemoveChannelIfUnused();
        }
      }
    }
    #endregion


    #region STATIC METHODS
    internal static int MinimumExecutionRate {
      get { return s_minRate; }
    }

    internal static int MaximumExecutionRate {
      get { return s_maxRate; }
    }
    #endregion

    protected override Renderer GenerateRenderer() {
      // The renderer receives this node and its report hash.
      return new LedConfigurationNodeRenderer(this, this.GenerateReportHash());
    }
  }
}
