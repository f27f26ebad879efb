/*
 * Models a condition that picks a bit field and one of its entries from the channel that Setup
 * resolves for Source, together with a comparison test. The static constructor builds one property
 * descriptor per value, each with a callback that calls the matching On...Changed handler. Setters
 * check LockedByParent, store the value inside an undo token, and then refresh the hidden
 * requirements and the channel. Changing the source or the bit field replaces selections that no
 * longer exist with the first available names. Serialization writes a version number, the base
 * data, then bit field, test and entry, and Deserialize reads them back in the same order.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.ComponentModel;
using DordaVio.Toolset.Setups.Channels;
using System.Diagnostics.Contracts;

namespace DordaVio.Toolset.Setups.Leds.Conditions
{
  /// <summary>
  /// Represents a condition on a <see cref="BitFieldEntry"/> and
  /// a the <see cref="LedCondition.Value"/> <see cref="EnumItem"/>.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public abstract class BitFieldConditionInfo : ConditionInfo<ChannelKey, ChannelRequirement>
  {
    #region Fields

    /// <summary>
    /// Each getter is wrapped in an expression tree built from its get_ method so that
    /// CreateProperty receives a typed lambda. The data object passed with it carries the callback
    /// that forwards to the matching change handler.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
    static BitFieldConditionInfo()
    {
      #region Test

      var conditionParameter1 = Expression.Parameter(typeof(BitFieldConditionInfo), "condition");
      var testProperty = Expression.Lambda<Func<BitFieldConditionInfo, ConditionTest>>
      (
        Expression.Property(conditionParameter1, typeof(BitFieldConditionInfo).GetMethod("get_Test")),
        conditionParameter1
      );

      s_test = CreateProperty
      (
        testProperty,
        new EnumData<BitFieldConditionInfo, ConditionTest>(
          (condition, test) =>
          {
            condition.OnTestChanged(EventArgs.Empty);
          }
        )
      );

      #endregion

      #region BitField

      var conditionParameter2 = Expression.Parameter(typeof(BitFieldConditionInfo), "condition");
      var bitFieldProperty = Expression.Lambda<Func<BitFieldConditionInfo, string>>
      (
        Expression.Property(conditionParameter2, typeof(BitFieldConditionInfo).GetMethod("get_BitField")),
        conditionParameter2
      );

      s_bitField = CreateProperty
      (
        bitFieldProperty,
        new PersistedStringData<BitFieldConditionInfo>(
          (condition, bitField) =>
          {
            condition.OnBitFieldChanged(EventArgs.Empty);
          }
        )
      );

      #endregion

      #region BitFieldEntry

      var conditionParameter3 = Expression.Parameter(typeof(BitFieldConditionInfo), "condition");
      var bitFieldEntry = Expression.Lambda<Func<BitFieldConditionInfo, string>>
      (
        Expression.Property(conditionParameter3, typeof(BitFieldConditionInfo).GetMethod("get_BitFieldEntry")),
        conditionParameter3
      );

      s_bitFieldEntry = CreateProperty
      (
        bitFieldEntry,
        new PersistedStringData<BitFieldConditionInfo>(
          (condition, value) =>
          {
            condition.OnBitFieldEntryChanged(EventArgs.Empty);
          }
        )
      );

      #endregion

      #region Hidden Properties

      // These two properties hold requirement objects that UpdateBitFieldRequirement and
      // UpdateSourceRequirement write into.
      s_bitFieldRequirement = CreateHiddenProperty(
        new SmartPropertyData<BitFieldConditionInfo, BitFieldEntryRequirement>());

      s_bitFieldChannelRequirement = CreateHiddenProperty(
        new SmartPropertyData<BitFieldConditionInfo, BitFieldChannelRequirement>());

      #endregion

      #region CACHED EVENTARGS

      // These cached args are reused by the change handlers, so no new args object is allocated
      // for each notification.
      s_bitFieldsPropertyChangedArgs = new PropertyChangedEventArgs("BitFields");
      s_bitFieldEntriesPropertyChangedArgs = new PropertyChangedEventArgs("BitFieldEntries");

      #endregion

      // Validation errors of the bit field requirement are reported on the BitField property. The
      // test and entry properties are passed to LinkErrorsFromSource.
      s_bitField.LinkErrorsFrom(s_bitFieldRequirement);
      LinkErrorsFromSource(s_test);
      LinkErrorsFromSource(s_bitFieldEntry);
    }

    private static readonly SmartProperty<BitFieldEntryRequirement, BitFieldConditionInfo> s_bitFieldRequirement;
    private static readonly SmartProperty<BitFieldChannelRequirement, BitFieldConditionInfo> s_bitFieldChannelRequirement;
    private static readonly PropertyChangedEventArgs s_bitFieldsPropertyChangedArgs;
    private static readonly PropertyChangedEventArgs s_bitFieldEntriesPropertyChangedArgs;

    #endregion

    #region C'Tors

    /// <summary> 
    /// Creates an instance of this class.
    /// </summary>
    internal BitFieldConditionInfo()
    {
      // The test starts as Equals. The channel requirement must exist before
      // UpdateSourceRequirement assigns its Key, so it is created here with no key validation and
      // no fixed requirements.
      s_test.SetValue(this, ConditionTest.Equals);

      s_bitFieldChannelRequirement.SetValue(this, new BitFieldChannelRequirement(KeyValidation.None, FixedRequirements.None));
    }
    #endregion

    #region Methods

    #region Serialization
    
    /// <summary>
    /// This is the current stream format. Version 1 streams are still accepted through Upgrade.
    /// </summary>
    private const int s_currentVersion = 2;

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected  override void Deserialize(BinaryReader reader)
    {
      int versionNr = reader.ReadInt32();

      // Streams written by a newer format are rejected before anything else is read.
      if (versionNr > s_currentVersion)
      {
        throw new IOException(SetupElement.PersistenceVersionTooNew);
      }

      // Only version 1 replaces base.Deserialize with Upgrade. Versions 2 and below 1 go through
      // the base method, and all of them then read the same three fields.
      if (versionNr == 1)
      {
        Upgrade(reader);
      }
      else
      {
        base.Deserialize(reader);
      }

      // This order must match Serialize exactly: bit field, then test, then entry.
      s_bitField.Read(this, reader);
      s_test.Read(this, reader);
      s_bitFieldEntry.Read(this, reader);
    }
    
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(BinaryWriter writer)
    {
      // The version is written first so that Deserialize can choose its path before reading the
      // base data.
      writer.Write(s_currentVersion);

      base.Serialize(writer);

      s_bitField.Write(this, writer);
      s_test.Write(this, writer);
      s_bitFieldEntry.Write(this, writer);
    }

    #endregion
    
    /// <summary>
    /// Gets called after the object has been setup.
    /// </summary>
    protected override void OnInitialized()
    {
      base.OnInitialized();

      // This copies the BitField and BitFieldEntry values held at this point into the bit field
      // requirement, if one is set.
      UpdateBitFieldRequirement();
    }

    #region BitField

    private static readonly SmartProperty<string, BitFieldConditionInfo> s_bitField;

    /// <summary>
    /// Gets an <see cref="IEnumerable&lt;String&gt;"/> containing all possible <see cref="BitField"/>s.
    /// </summary>
    public IEnumerable<string> BitFields
    {
      get
      {
        // The iterator is lazy, so the resource is resolved again on every enumeration. Without a
        // setup or a source it yields nothing.
        if (Setup == null || Source == null)
          yield break;

        // A resource that is not a BitFieldChannel gives an empty sequence.
        var resource = Setup.ResolveResource(Source) as BitFieldChannel;

        if (resource != null)
          foreach (var item in resource.BitFields)
            yield return item.Name;
      }
    }

    /// <summary>
    /// Gets or sets the <see cref="BitField"/> to apply the condition to.
    /// </summary>
    public string BitField
    {
      get
      {
        return s_bitField.GetValue(this);
      }
      set
      {
        // A locked condition throws before any value or undo state is touched.
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        // Null is stored as an empty string, so this setter never stores null.
        if (value == null)
        {
          value = string.Empty;
        }

        // The != operator on strings compares values. Setting an equal value creates no undo step
        // and triggers no updates.
        if (s_bitField.GetValue(this) != value)
        {
          // All of the following steps share one undo token, so they are undone together.
          using (GetUndoToken(ConditionsResources.SetBitFieldUndoToken))
          {
            s_bitField.SetValue(this, value);

            // This may rewrite both values. If BitField is not a known name, the first bit field
            // replaces it. For example, switching from field A with entries X and Y to field B
            // with entries P and Q leaves X invalid, so BitFieldEntry becomes P.
            SetBitFieldValuesToDefault();

            // The requirements are updated after the defaults are applied, so they see the final
            // names.
            UpdateBitFieldRequirement();
            UpdateSourceRequirement();

            UpdateChannel();
          }
        }
      }
    }

    /// <summary>
    /// Raised when the value of <see cref="BitField"/> is changed.
    /// </summary>
    public event EventHandler BitFieldChanged;

    private void OnBitFieldChanged(EventArgs e)
    {
      UpdateChannel();

      if (BitFieldChanged != null)
        BitFieldChanged(this, e);

      // The entry list depends on BitField, so the BitFieldEntries property change is raised here.
      OnPropertyChanged(s_bitFieldEntriesPropertyChangedArgs);
    }

    private void UpdateBitFieldRequirement()
    {
      var requirement = s_bitFieldRequirement.GetValue(this);

      // Nothing in this class assigns the hidden bit field requirement. When it is null, this
      // method does nothing.
      if (requirement != null)
      {
        requirement.BitField = BitField;
        requirement.BitFieldEntry = BitFieldEntry;
      }
    }

    #endregion

    #region BitFieldEntry

    private static readonly SmartProperty<string, BitFieldConditionInfo> s_bitFieldEntry;

    /// <summary>
    /// Gets an <see cref="IEnumerable&lt;String&gt;"/> containing all the possible <see cref="BitFieldEntry"/> names.
    /// </summary>
    public IEnumerable<string> BitFieldEntries
    {
      get
      {
        if (Setup == null || Source == null)
          yield break;

        var resource = Setup.ResolveResource(Source) as BitFieldChannel;

        // The query collects the entries of every bit field whose name equals BitField. If several
        // fields share that name, all of their entries are listed in order.
        if (resource != null)
          foreach (var item in from bitField in resource.BitFields
                               where bitField.Name == BitField
                               from entry in bitField.Entries
                               select entry)
          {
            yield return item.Name;
          }
      }
    }


    /// <summary>
    /// Gets or sets the <see cref="BitFieldEntry.Name"/> used by the condition.
    /// </summary>
    public string BitFieldEntry
    {
      get
      {
        return s_bitFieldEntry.GetValue(this);
      }
      set
      {
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        // This setter does not normalize null, so BitFieldEntry can hold null.
        if (s_bitFieldEntry.GetValue(this) != value)
        {
          using (GetUndoToken(ConditionsResources.SetBitFieldEntryUndoToken))
          {
            s_bitFieldEntry.SetValue(this, value);

            UpdateBitFieldRequirement();
            UpdateSourceRequirement();

            UpdateChannel();
          }
        }
      }
    }


    /// <summary>
    /// Gets raised when <see cref="BitFieldEntry"/> is changed.
    /// </summary>
    public event EventHandler BitFieldEntryChanged;

    private void OnBitFieldEntryChanged(EventArgs eventArgs)
    {
      UpdateChannel();

      if (BitFieldEntryChanged != null)
        BitFieldEntryChanged(this, eventArgs);

      OnPropertyChanged(s_bitFieldEntriesPropertyChangedArgs);
    }
    
    #endregion

    /// <summary>
    /// Gets called when the condition's <see cref="SetupConditionInfo{TChannelKey,TChannelRequirement}.Source"/> is about to change.
    /// </summary>
    protected override void OnSourceChanging()
    {
      // The order is: refresh the requirement, repair the selections, announce a new BitFields
      // list, then run the base handling.
      UpdateSourceRequirement();

      SetBitFieldValuesToDefault();

      OnPropertyChanged(s_bitFieldsPropertyChangedArgs);

      base.OnSourceChanging();
    }

    /// <summary>
    /// Clears any bit field or bit field entry values that are not available for the current resource.
    /// </summary>
    private void SetBitFieldValuesToDefault()
    {
      // Don't set the bit fields to default values while initializing.
      // Otherwise the BitField and BitFieldEntry can never be saved / loaded.
      if (Source == null || Setup == null)
      {
        return;
      }

      var bitFields = BitFields;

      // If no bit fields exist, FirstOrDefault returns null, so BitField can become null here even
      // though its setter maps null to an empty string.
      if (!bitFields.Contains(BitField))
      {
        s_bitField.SetValue(this, bitFields.FirstOrDefault());
      }

      // BitFieldEntries reads BitField lazily, so this uses the bit field that may have just been
      // replaced.
      var bitFieldEntries = BitFieldEntries;

      if (!bitFieldEntries.Contains(BitFieldEntry))
      {
        // With no entries for the field, the entry becomes null. An entry that is still valid is
        // kept unchanged.
        s_bitFieldEntry.SetValue(this, bitFieldEntries.FirstOrDefault());
      }
    }

    #region Test

    private static readonly SmartProperty<ConditionTest, BitFieldConditionInfo> s_test;

    /// <summary>
    /// Gets or sets the <see cref="DordaVio.Toolset.Setups.Leds.Conditions.ConditionTest"/>
    /// to use.
    /// </summary>
    public ConditionTest Test
    {
      get
      {
        return s_test.GetValue(this);
      }
      set
      {
        if (LockedByParent)
        {
          throw new NotEditableException();
        }

        // Assigning the same enum value is ignored, so no undo step is recorded.
        if (s_test.GetValue(this) != value)
        {
          using (GetUndoToken(ConditionsResources.SetTestUndoToken))
          {
            s_test.SetValue(this, value);

            // The channel is updated inside the undo token, so undoing the change reverts this
            // update as well.
            UpdateChannel();
          }
        }
      }
    }

    /// <summary>
    /// Gets raised when the value of <see cref="Test"/> is changed.
    /// </summary>
    public event EventHandler TestChanged;

    private void OnTestChanged(EventArgs e)
    {
      UpdateChannel();

      if (TestChanged != null)
        TestChanged(this, e);
    }

    #endregion

    /// <summary>
    /// Updates the <paramref name="requirement"/> with the given <paramref name="key"/>.
    /// </summary>
    /// <param name="requirement">The requirement to update.</param>
    /// <param name="key">The key containing updated values.</param>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void UpdateSourceRequirement(ChannelRequirement requirement, ChannelKey key)
    {
      // The given requirement and the hidden channel requirement receive the same key, which keeps
      // them in step.
      requirement.Key = key;
      s_bitFieldChannelRequirement.GetValue(this).Key = key;
    }

    #endregion
  }
}
