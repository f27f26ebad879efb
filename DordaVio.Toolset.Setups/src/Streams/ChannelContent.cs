namespace DordaVio.Toolset.Setups.Streams
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.IO;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Xml.XPath;
  using DordaVio.Dbc;
  using DordaVio.Toolset.Setups.Validators;

  /// <summary>
  /// Content describing a channel in a raw binary file.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public abstract class ChannelContent : PacketContent
  {
    // ReSharper disable EmptyConstructor
    private const int s_currentVersion = 1;

    /// <summary>
    /// Occurs when the quantity has changed.
    /// </summary>
    public event EventHandler QuantityChanged;

    /// <summary>
    /// Occurs when the data type has changed.
    /// </summary>
    public event EventHandler DataTypeChanged;

    /// <summary>
    /// Occurs when the unit has changed.
    /// </summary>
    public event EventHandler UnitChanged;

    /// <summary>
    /// Occurs when the gain has changed.
    /// </summary>
    public event EventHandler GainChanged;

    /// <summary>
    /// Occurs when the offset has changed.
    /// </summary>
    public event EventHandler OffsetChanged;
    private static readonly SmartProperty<Quantity, ChannelContent> s_quantity;
    private static readonly SmartProperty<DataType, ChannelContent> s_dataType;
    private static readonly SmartProperty<Unit, ChannelContent> s_unit;
    private static readonly SmartProperty<double, ChannelContent> s_gain;
    private static readonly SmartProperty<double, ChannelContent> s_offset;
    private static readonly UnitsDatabase s_unitsDatabase;

    /// <summary>
    /// Initializes the static properties of the <see cref="ChannelContent"/> class.
    /// </summary>
    static ChannelContent()
    {
      // The static descriptors define how each property is stored, persisted, validated and
      // notified. The unit descriptor is the only one that carries a validator.
      s_quantity = CreateProperty<Quantity, ChannelContent>(
        content => content.Quantity,
        new EnumData<ChannelContent, Quantity>(RaiseQuantityChanged));
      s_dataType = CreateProperty<DataType, ChannelContent>(
        content => content.DataType,
        new EnumData<ChannelContent, DataType>(RaiseDataTypeChanged));
      // The unit validator is handed the current quantity through GetQuantity, so whether a unit
      // is accepted depends on the quantity set at the time.
      s_unit = CreateProperty<Unit, ChannelContent>(
        content => content.Unit,
        new EnumData<ChannelContent, Unit>(
          RaiseUnitChanged,
          new UnitValidation<ChannelContent>(GetQuantity)));
      s_gain = CreateProperty<double, ChannelContent>(
        content => content.Gain,
        new PersistedDoubleData<ChannelContent>(RaiseGainChanged));
      s_offset = CreateProperty<double, ChannelContent>(
        content => content.Offset,
        new PersistedDoubleData<ChannelContent>(RaiseOffsetChanged));
      // A single unit database is shared by all instances. The quantity setter uses it to pick the
      // default unit for a newly chosen quantity.
      s_unitsDatabase = new UnitsDatabase();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelContent"/> class.
    /// </summary>
    /// <param name="measuresAreInBits">
    /// <see langword="true"/> if measures are in bits; <see langword="false"/>
    /// if measures are in bytes.
    /// </param>
    protected ChannelContent(bool measuresAreInBits) : base(measuresAreInBits)
    {
      // Defaults for a new channel: no quantity or unit, an unsigned byte data type and a gain of
      // 1, so that gain leaves the stored value unchanged. The offset is not set here and keeps
      // whatever default the property holds.
      s_quantity.SetValue(this, Quantity.NotSet);
      s_dataType.SetValue(this, Toolset.DataType.U8);
      s_unit.SetValue(this, Unit.NotSet);
      s_gain.SetValue(this, 1);
    }

    /// <summary>
    /// Deserializes the specified object in such a way that
    /// it matches the serialized output.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Deserialize(BinaryReader reader)
    {
      // A stream written by a newer format is rejected, while older or equal versions are read;
      // the version number is read first because Serialize writes it before everything else.
      var version = reader.ReadInt32();
      if (version > s_currentVersion)
      {
        throw new IOException(PersistenceVersionTooNew);
      }

      // The base content is read before this class's fields, in the same order Serialize writes
      // them. Reordering either method without the other misreads every field after the change.
      base.Deserialize(reader);
      s_quantity.Read(this, reader);
      s_dataType.Read(this, reader);
      s_unit.Read(this, reader);
      s_gain.Read(this, reader);
      s_offset.Read(this, reader);
    }

    /// <summary>
    /// Serializes the specified object.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(BinaryWriter writer)
    {
      // The version goes out first so that Deserialize can reject a newer format before reading
      // any field.
      writer.Write(s_currentVersion);
      // The order of these writes is the file format: base content, then quantity, data type,
      // unit, gain and offset. It must match Deserialize exactly.
      base.Serialize(writer);
      s_quantity.Write(this, writer);
      s_dataType.Write(this, writer);
      s_unit.Write(this, writer);
      s_gain.Write(this, writer);
      s_offset.Write(this, writer);
    }

    /// <summary>
    /// Gets or sets the quantity of this content.
    /// </summary>
    /// <value>The quantity.</value>
    /// <exception cref="DordaVio.Toolset.Setups.NotEditableException">
    /// Quantity has been set to Editable = <see langword="false"/> by calling Freeze().
    /// </exception>
    /// <remarks>
    /// <para>
    /// The preferred way of defining the quantity, data type and unit parameters is to let
    /// <see cref="ChannelContent"/> take care of the associated units conversion and
    /// data type conversion so that you can enter all the parameters with user
    /// non-ololgic units and data types. This is done by defining:
    /// <list type="bullet">
    /// <item>
    /// <see cref="Quantity"/> to a known quantity like "Acceleration", "Temperature", etc.
    /// </item>
    /// <item>
    /// <see cref="DataType"/> to a <see cref="DataType"/> value that represents the data
    /// type of the value being stored in the raw binary file as number, like 
    /// <see cref="Toolset.DataType.S8"/> and <see cref="Toolset.DataType.S32"/>.
    /// </item>
    /// <item>
    /// <see cref="Unit"/> to the unit the value is stored numerically, like
    /// <b>(mi*ft)/s^2</b>. Notice that this value should follow the rules of
    /// unit expressions as defined <see
    /// cref="DordaVio.Toolset.Setups.Validators.UnitValidation`1"/>.
    /// </item>
    /// </list>
    /// </para>
    /// <para>
    /// This way, in <see cref="ChannelContent"/> just to matter the 
    /// number stored in the file. All conversion looking
    /// at the unit, quantity and data type will be done automatically and the final value will
    /// match the quantity as expected.
    /// </para>
    /// <para>
    /// If, however, you set <see cref="Quantity"/> to <see cref="DordaVio.Quantity.NotSet"/>, the value will be converted straight from data type to unit and
    /// then to value using <see cref="Gain"/> and <see cref="Offset"/> as linear transformations.
    /// </para>
    /// </remarks>
    public Quantity Quantity
    {
      get
      {
        return s_quantity.GetValue(this);
      }

      set
      {
        // The editability check comes before the equality check, so a frozen instance throws even
        // when the value would not change.
        if (!IsEditable)
        {
          throw new NotEditableException();
        }

        // Writing the same value again does nothing: no undo entry is recorded and no change is
        // raised. The same rule holds for every setter in this class.
        if (s_quantity.GetValue(this) != value)
        {
          using (GetUndoToken(StreamsResources.SetQuantityUndoToken))
          {
            s_quantity.SetValue(this, value);

            // Set unit to default value when quantity is changed.
            s_unit.SetValue(this, s_unitsDatabase.DefaultUnit(value));
            // The preview hook runs after both values have been stored, so an override sees the
            // new quantity together with its default unit.
            OnPreviewQuantityChanged();
          }
        }
      }
    }

    /// <summary>
    /// Raises the <see cref="QuantityChanged" /> event.
    /// </summary>
    /// <param name="e">The event arguments.</param>
    protected virtual void OnQuantityChanged(EventArgs e)
    {
      if (QuantityChanged != null)
      {
        QuantityChanged(this, e);
      }
    }

    /// <summary>
    /// Called when the property has changed so that descendants can do pre-change stuff.
    /// </summary>
    protected virtual void OnPreviewQuantityChanged()
    {
    }

    /// <summary>
    /// Gets or sets the type of the data.
    /// </summary>
    /// <value>The type of the data.</value>
    /// <exception cref="DordaVio.Toolset.Setups.NotEditableException">
    /// Quantity has been set to Editable = <see langword="false"/> by calling Freeze().
    /// </exception>
    public DataType DataType
    {
      get
      {
        return s_dataType.GetValue(this);
      }

      set
      {
        if (!IsEditable)
        {
          throw new NotEditableException();
        }

        if (s_dataType.GetValue(this) != value)
        {
          using (GetUndoToken(StreamsResources.SetDataTypeUndoToken))
          {
            s_dataType.SetValue(this, value);
            OnPreviewDataTypeChanged();
          }
        }
      }
    }

    /// <summary>
    /// Raises the <see cref="DataTypeChanged" /> event.
    /// </summary>
    /// <param name="e">The event arguments.</param>
    protected virtual void OnDataTypeChanged(EventArgs e)
    {
      // The handler is copied to a local first so that a subscriber removed on another thread
      // between the check and the call cannot cause a null invocation.
      var tmp = DataTypeChanged;
      if (tmp != null)
      {
        tmp(this, e);
      }
    }

    /// <summary>
    /// Called when the property has changed so that descendants can do pre-change stuff.
    /// </summary>
    protected virtual void OnPreviewDataTypeChanged()
    {
    }

    /// <summary>
    /// Gets or sets the unit.
    /// </summary>
    /// <value>The unit.</value>
    /// <remarks>
    /// <para>
    /// The preferred way of defining the quantity, data type and unit parameters is to let
    /// <see cref="ChannelContent"/> take care of the associated units conversion and
    /// data type conversion so that you can enter all the parameters with user
    /// non-ololgic units and data types. This is done by defining:
    /// <list type="bullet">
    /// <item>
    /// <see cref="Quantity"/> to a known quantity like "Acceleration", "Temperature", etc.
    /// </item>
    /// <item>
    /// <see cref="DataType"/> to a <see cref="DataType"/> value that represents the data
    /// type of the value being stored in the raw binary file as number, like <see
    /// cref="Toolset.DataType.S8"/> and <see
    /// cref="Toolset.DataType.S32"/>.
    /// </item>
    /// <item>
    /// <see cref="Unit"/> to the unit the value is stored numerically, like
    /// <b>(mi*ft)/s^2</b>. Notice that this value should follow the rules of
    /// unit expressions as defined <see
    /// cref="DordaVio.Toolset.Setups.Validators.UnitValidation`1"/>.
    /// </item>
    /// </list>
    /// </para>
    /// <para>
    /// This way, in <see cref="ChannelContent"/> just to matter the number stored in the file. All conversion looking
    /// at the unit, quantity and data type will be done automatically and the final value will
    /// match the quantity as expected.
    /// </para>
    /// <para>
    /// If, however, you set <see cref="Quantity"/> to <see cref="DordaVio.Quantity.NotSet"/>, the value will be converted straight from data type to unit and
    /// then to value using <see cref="Gain"/> and <see cref="Offset"/> as linear transformations.
    /// </para>
    /// </remarks>
    /// <exception cref="DordaVio.Toolset.Setups.NotEditableException">
    /// Quantity has been set to Editable = <see langword="false"/> by calling Freeze().
    /// </exception>
    public Unit Unit
    {
      get
      {
        return s_unit.GetValue(this);
      }

      set
      {
        if (!IsEditable)
        {
          throw new NotEditableException();
        }

        if (s_unit.GetValue(this) != value)
        {
          using (GetUndoToken(StreamsResources.SetUnitUndoToken))
          {
            s_unit.SetValue(this, value);
            OnPreviewUnitChanged();
          }
        }
      }
    }

    /// <summary>
    /// Raises the <see cref="UnitChanged" /> event.
    /// </summary>
    /// <param name="e">The event arguments.</param>
    protected virtual void OnUnitChanged(EventArgs e)
    {
      if (UnitChanged != null)
      {
        UnitChanged(this, e);
      }
    }

    /// <summary>
    /// Called when the property has changed so that descendants can do pre-change stuff.
    /// </summary>
    protected virtual void OnPreviewUnitChanged()
    {
    }

    /// <summary>
    /// Gets or sets the gain a that should be applied to the quantity value to achieve the physical value.
    /// </summary>
    /// <value>The gain.</value>
    /// <exception cref="DordaVio.Toolset.Setups.NotEditableException">
    /// Gain has been set to Editable = <see langword="false"/> by calling Freeze().
    /// </exception>
    public double Gain
    {
      get
      {
        return s_gain.GetValue(this);
      }

      set
      {
        if (!IsEditable)
        {
          throw new NotEditableException();
        }

        // The comparison is exact floating-point equality, so any value that differs in the last
        // bit counts as a change and is recorded for undo.
        if (s_gain.GetValue(this) != value)
        {
          using (GetUndoToken(StreamsResources.SetGainUndoToken))
          {
            s_gain.SetValue(this, value);
            OnPreviewGainChanged();
          }
        }
      }
    }

    /// <summary>
    /// Raises the <see cref="GainChanged" /> event.
    /// </summary>
    /// <param name="e">The event arguments.</param>
    protected virtual void OnGainChanged(EventArgs e)
    {
      if (GainChanged != null)
      {
        GainChanged(this, e);
      }
    }

    /// <summary>
    /// Called when the property has changed so that descendants can do pre-change stuff.
    /// </summary>
    protected virtual void OnPreviewGainChanged()
    {
    }

    /// <summary>
    /// Gets or sets the offset a that should be applied to the quantity value to achieve the physical value.
    /// </summary>
    /// <value>The offset.</value>
    /// <exception cref="DordaVio.Toolset.Setups.NotEditableException">
    /// Offset has been set to Editable = <see langword="false"/> by calling Freeze().
    /// </exception>
    public double Offset
    {
      get
      {
        return s_offset.GetValue(this);
      }

      set
      {
        if (!IsEditable)
        {
          throw new NotEditableException();
        }

        if (s_offset.GetValue(this) != value)
        {
          using (GetUndoToken(StreamsResources.SetOffsetUndoToken))
          {
            s_offset.SetValue(this, value);
            OnPreviewOffsetChanged();
          }
        }
      }
    }

    /// <summary>
    /// Raises the <see cref="OffsetChanged" /> event.
    /// </summary>
    /// <param name="e">The event arguments.</param>
    protected virtual void OnOffsetChanged(EventArgs e)
    {
      if (OffsetChanged != null)
      {
        OffsetChanged(this, e);
      }
    }

    /// <summary>
    /// Called when the property has changed so that descendants can do pre-change stuff.
    /// </summary>
    protected virtual void OnPreviewOffsetChanged()
    {
    }

    /// <summary>
    /// Validates the values of all properties by transitively calling validation all sub-objects
    /// exposed in the object model as properties.
    /// </summary>
    protected override void OnValidate()
    {
      base.OnValidate();
      // The data type errors are cleared before the checks run, so errors from an earlier
      // validation do not pile up and a fixed data type stops being reported.
      ClearErrorsForProperty(s_dataType);
      // Size is measured in the same unit as Length. For example, with measures in bits, an
      // unsigned byte gives 8, so a Length of 12 fails the size check; with measures in bytes it
      // gives 1.
      var size = MeasuresAreInBits ? DataType.SizeInBits() : DataType.Size();
      // Floating-point types are always rejected, whatever their size. Because this is an else-if,
      // the size check runs only for integer types.
      if (DataType.IsFloatingPoint())
      {
        AddErrorForProperty(
          s_dataType, 
          new ValidationResult(
            this, 
            StreamsResources.UnsupportedFloatingPointDataType, 
            ValidationSeverity.Critical));
      }
      else if (size < Length)
      {
        AddErrorForProperty(
          s_dataType, 
          new ValidationResult(
            this, 
            StreamsResources.DataTypeNotBigEnoughForData, 
            ValidationSeverity.Critical));
      }
    }

    /// <summary>
    /// These callbacks are handed to the property descriptors and forward changes to the protected
    /// On...Changed methods. The new value is ignored, and handlers receive EventArgs.Empty.
    /// </summary>
    private static void RaiseQuantityChanged(ChannelContent content, Quantity quantityValue)
    {
      content.OnQuantityChanged(EventArgs.Empty);
    }

    private static void RaiseDataTypeChanged(ChannelContent content, DataType dataTypeValue)
    {
      content.OnDataTypeChanged(EventArgs.Empty);
    }

    private static void RaiseUnitChanged(ChannelContent content, Unit unitValue)
    {
      content.OnUnitChanged(EventArgs.Empty);
    }

    /// <summary>
    /// Supplies the unit validator with the quantity of the instance being validated.
    /// </summary>
    private static Quantity GetQuantity(ChannelContent content)
    {
      return content.Quantity;
    }

    private static void RaiseGainChanged(ChannelContent content, double gain)
    {
      content.OnGainChanged(EventArgs.Empty);
    }

    private static void RaiseOffsetChanged(ChannelContent content, double offset)
    {
      content.OnOffsetChanged(EventArgs.Empty);
    }
  }
}
