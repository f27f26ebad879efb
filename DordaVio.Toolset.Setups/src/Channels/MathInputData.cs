namespace DordaVio.Toolset.Setups.Channels
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Linq;
  using DordaVio;
  using DordaVio.Toolset.Setups.Validators;

  /// <summary>
  ///   Represents a <see cref="Channel"/> input in Math mode.
  /// </summary>
  [Obsolete ("Moved to DordaVio.Toolset.Metadata.Core", false)]
  public abstract class MathInputData : SetupElement
  {
    #region constants and constructors
    /// <summary>
    /// Serialize writes the version before the base data and Deserialize reads it before the base
    /// data; both sides must keep that order.
    /// </summary>
    private const Int32 s_currentVersion = 1;
    private static readonly SmartProperty<Quantity,MathInputData> s_quantity;
    private static readonly SmartProperty<Unit,MathInputData> s_unit;
    private static readonly UnitsDatabase s_unitsDatabase;

    private static Action<MathInputData, Quantity> QuantityOnChanged = 
      (entry, quantity) => entry.OnQuantityChanged(EventArgs.Empty);

    private static Action<MathInputData, Unit> UnitOnChanged = 
      (entry, unit) => entry.OnUnitChanged (EventArgs.Empty);

    static MathInputData()
    {
      s_quantity = CreateProperty<Quantity, MathInputData>(
        entry => entry.Quantity,
        new EnumData<MathInputData, Quantity>(
          QuantityOnChanged));

      // The unit is validated against the element's current Quantity.
      s_unit = CreateProperty<Unit, MathInputData>(
        entry => entry.Unit,
        new EnumData<MathInputData, Unit> (
          UnitOnChanged,
          new UnitValidation<MathInputData> (channel => channel.Quantity)));

      // One units database is shared by all instances. It supplies the default unit that replaces
      // the current one whenever Quantity changes.
      s_unitsDatabase = new UnitsDatabase ();
    }

    #endregion constants and constructors

    #region Serialization

    /// <summary>
    ///   Reads all values relevant only to the current instance from the specified
    ///   <paramref name="reader"/>.
    /// </summary>
    /// <param name="reader"><see cref="System.IO.BinaryReader"/> to read from.</param>
    [SuppressMessage ("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Deserialize(System.IO.BinaryReader reader) 
    {
      // Read the serialization version in order not to break binary compatibility.
      var serializationVersion = reader.ReadInt32();

      // Newer versions are rejected; older and equal ones are read with the current layout.
      if (serializationVersion > s_currentVersion)
      {
        throw new System.IO.IOException(PersistenceVersionTooNew);
      }

      // Deserialize base class.
      base.Deserialize(reader);
      
      // Deserialize this instance only.
      s_quantity.Read (this, reader);
      // The read order must match Serialize: quantity first, then unit.
      s_unit.Read (this, reader);
    }

    /// <summary>
    ///   Writes all values relevant only to the current instance to the specified 
    ///   <paramref name="writer"/>.
    /// </summary>
    /// <param name="writer"><see cref="System.IO.BinaryWriter"/> to write to.</param>
    [SuppressMessage ("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(System.IO.BinaryWriter writer)
    {
      // Write the serialization version.
      writer.Write (s_currentVersion);

      // Serialize base instance.
      base.Serialize(writer);

      // Serialize only this instance.
      s_quantity.Write (this, writer);
      s_unit.Write (this, writer);
    }
    #endregion

    #region Properties
    /// <summary>
    ///   Specifies which physical quantity is measured by the associated
    ///   sensor, e.g. temperature, pressure, flow or rotational speed.
    /// </summary>
    public Quantity Quantity 
    {
      get
      {
        return s_quantity.GetValue (this);
      }

      protected set 
      {
        if (LockedByParent)
        {
          throw new NotEditableException ();
        }

        // Without this early return, assigning the same quantity would still reset the unit to its
        // default and record an undo step.
        if (s_quantity.GetValue (this) == value)
        {
          return;
        }

        // Quantity and unit change within one undo token, so undoing restores the previous unit as
        // well. The unit is always reset to the new quantity's default, so a unit chosen for the
        // old quantity never survives.
        using (GetUndoToken (ChannelResources.SetQuantityUndoToken))
        {
          s_quantity.SetValue (this, value);
          s_unit.SetValue (this, s_unitsDatabase.DefaultUnit (value));
        }
      }
    }

    /// <summary>
    ///   Called when the <see cref="Quantity"/> of this <see cref="MathInputData"/> changed.
    /// </summary>
    /// <param name="e">Information about the value of the property.</param>
    protected virtual void OnQuantityChanged(EventArgs e)
    {
    }

    /// <summary>
    ///   Specifies which physical unit is measured by the associated
    ///   sensor, e.g. [bar], [Pa], [°K], [rpm], [V].
    /// </summary>
    public Unit Unit
    {
      get 
      { 
        return s_unit.GetValue (this); 
      }

      set 
      {
        if (LockedByParent)
        {
          throw new NotEditableException ();
        }

        // Unlike Quantity, this setter has no equality check and never touches Quantity. Whether
        // the unit fits the quantity is left to UnitValidation.
        s_unit.SetValue (this, value);
      }
    }

    /// <summary>
    ///   Triggered when the <see cref="Unit"/> of this <see cref="MathInputData"/> changed.
    /// </summary>
    public event EventHandler UnitChanged;

    /// <summary>
    ///   Raises the <see cref="UnitChanged"/> event.
    /// </summary>
    /// <param name="e">Information about the value of the property.</param>
    protected virtual void OnUnitChanged(EventArgs e)
    {
      UnitChanged?.Invoke(this, e);
    }
    #endregion Properties
  }
}
