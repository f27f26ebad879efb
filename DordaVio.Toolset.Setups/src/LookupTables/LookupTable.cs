using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Calibration;
using System.Linq;
using Math = System.Math;

namespace DordaVio.Toolset.Setups.LookupTables
{
    /// <summary>
    /// Represents a resource defining a lookup table.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Will disappear once further interfaces are introduced")]
    public class LookupTable : Resource, ILookupTable
    {
        /// <summary>
        /// Deserialize accepts data up to and including this version and throws IOException for
        /// newer data.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Defines the <see cref="Guid"/> for the library resource category representing lookup tables.
        /// </summary>
        public static readonly Guid LibraryCategory = new Guid("{0082E06A-9D92-4813-A808-5233EE250C98}");

        #region property implementation

        #region Comment

        private static readonly SmartProperty<string, LookupTable> s_comment = CreateProperty<string, LookupTable>
            (
                lut => lut.Comment,
                new PersistedStringData<LookupTable>(
                    (lut, value) => lut.OnCommentChanged(EventArgs.Empty))
            );

        /// <summary>
        /// Occurs when a new <see cref="Comment"/> value has been assigned to the <see cref="LookupTable"/>.
        /// </summary>
        public event EventHandler CommentChanged;

        /// <summary>
        /// Raises the <see cref="CommentChanged"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnCommentChanged(EventArgs e)
        {
            if (CommentChanged != null)
                CommentChanged(this, e);
        }

        #endregion

        #region Quantity

        private static readonly SmartProperty<Quantity, LookupTable> s_quantity = CreateProperty<Quantity, LookupTable>
            (
                lut => lut.Quantity,
                new EnumData<LookupTable, Quantity>(
                    (lut, value) => lut.OnQuantityChanged(EventArgs.Empty))
            );

        /// <summary>
        /// Occurs when a new <see cref="Quantity"/> value has been assigned to the <see cref="LookupTable"/>.
        /// </summary>
        public event EventHandler QuantityChanged;

        /// <summary>
        /// Raises the <see cref="QuantityChanged"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnQuantityChanged(EventArgs e)
        {
            if (QuantityChanged != null)
                QuantityChanged(this, e);
        }

        #endregion

        #region UserUnit

        private static readonly SmartProperty<string, LookupTable> s_userUnit = CreateProperty<string, LookupTable>
            (
                lut => lut.UserUnit,
                new PersistedStringData<LookupTable>(
                    (lut, value) => lut.OnUserUnitChanged(EventArgs.Empty))
            );

        /// <summary>
        /// Occurs when a new <see cref="UserUnit"/> value has been assigned to the <see cref="LookupTable"/>.
        /// </summary>
        public event EventHandler UserUnitChanged;

        /// <summary>
        /// Raises the <see cref="UserUnitChanged"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnUserUnitChanged(EventArgs e)
        {
            if (UserUnitChanged != null)
                UserUnitChanged(this, e);

            // UpdateUnit runs after UserUnitChanged handlers, so those handlers still see the
            // previous Unit.
            UpdateUnit();
        }

        #endregion

        #region unit

        private static readonly PropertyChangedEventArgs s_unitChanged = new PropertyChangedEventArgs("Unit");

        private static readonly UnitsDatabase s_unitsDatabase = UnitsDatabase.Instance;
        private int m_rows;
        private int m_columns;
        private DordaVio.Unit m_unit;

        /// <summary>
        /// Occurs when a new <see cref="Unit"/> value has been assigned to the <see cref="LookupTable"/>.
        /// </summary>
        public event EventHandler UnitChanged;

        /// <summary>
        /// Raises PropertyChanged for "Unit" first, then UnitChanged.
        /// </summary>
        private void OnUnitChanged(EventArgs args)
        {
            OnPropertyChanged(s_unitChanged);

            if (UnitChanged != null)
                UnitChanged(this, args);
        }

        /// <summary>
        /// Derives m_unit from Quantity and UserUnit. It returns false only when a defined quantity
        /// has a user unit that is neither a valid abbreviation nor a valid descriptive name.
        /// </summary>
        private bool UpdateUnit()
        {
            bool result = true;

            // With an Undefined quantity the unit is always None and UnitChanged is not raised.
            if (Quantity != Quantity.Undefined)
            {
                string userUnit = UserUnit;

                // if `userUnit` is a valid abbreviation, use it directly:

                if (s_unitsDatabase.IsValidUnitAbbr(Quantity, userUnit) &&
                    s_unitsDatabase.UnitFromUnitAbbr(userUnit, out var unitFromAbbr))
                {
                    m_unit = unitFromAbbr;
                    OnUnitChanged(EventArgs.Empty);

                    return result;
                }

                // if `userUnit` is a valid descriptive name, convert it to an abbreviation and update 'UserUnit':

                if (s_unitsDatabase.IsValidUnitDesc(Quantity, userUnit) &&
                    s_unitsDatabase.UnitFromUnitDesc(userUnit, out var unitFromDesc))
                {
                    // Stores the abbreviation instead of the descriptive name. m_unit is not set
                    // here; the change callback registered on s_userUnit calls OnUserUnitChanged,
                    // which runs UpdateUnit again with the abbreviation.
                    s_userUnit.SetValue(this, s_unitsDatabase.UnitAbbr(Quantity, unitFromDesc));

                    return result;
                }

                // otherwise, assign `Unit.None`:

                m_unit = Unit.None;
                s_userUnit.SetValue(this, s_unitsDatabase.UnitAbbr(Quantity, m_unit));

                // False tells the caller that the stored user unit was not recognised for the
                // current quantity.
                result = false;
                OnUnitChanged(EventArgs.Empty);
            }
            else
                m_unit = Unit.None;

            return result;
        }

        #endregion

        #region dimensions

        private static readonly SmartProperty<int, LookupTable> s_dimensions = CreateProperty<int, LookupTable>
            (
                lut => lut.Dimensions,
                new PersistedIntegerData<LookupTable>(
                    (lut, value) => lut.OnDimensionsChanged(EventArgs.Empty))
            );

        /// <summary>
        /// Occurs when a new <see cref="Dimensions"/> value has been assigned to the <see cref="LookupTable"/>.
        /// </summary>
        public event EventHandler DimensionsChanged;

        /// <summary>
        /// Raises the <see cref="DimensionsChanged"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnDimensionsChanged(EventArgs e)
        {
            if (DimensionsChanged != null)
                DimensionsChanged(this, e);
        }

        #endregion

        #region axis1

        private static readonly SmartProperty<LookupTableAxis, LookupTable> s_axis1 = CreateProperty<LookupTableAxis, LookupTable>
            (
                lut => lut.Axis1,
                new SetupElementData<LookupTable, LookupTableAxis>()
            );

        /// <summary>
        /// Gets or sets the first axis.
        /// </summary>
        public LookupTableAxis Axis1
        {
            get { return s_axis1.GetValue(this); }

            private set
            {
                // Axis 1 must always exist. The grid rows and the evaluation tree depend on it.
                if (value == null)
                    throw new ArgumentNullException("value");

                s_axis1.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when a new <see cref="Axis1"/> value has been assigned to the <see cref="LookupTable"/>.
        /// </summary>
        public event EventHandler Axis1Changed;

        /// <summary>
        /// Raises the <see cref="Axis1Changed"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnAxis1Changed(EventArgs e)
        {
            if (Axis1Changed != null)
                Axis1Changed(this, e);
        }

        /// <summary>
        /// Keeps the value grid sized to the number of axis-1 points, one row per point.
        /// </summary>
        private void axis1_Values_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Before initialization and during undo or redo, this handler changes neither the grid
            // nor m_rows.
            if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo)
            {
                LookupTableAxisValueCollection collection = sender as LookupTableAxisValueCollection;
                int rows = collection.Count;

                if (rows > m_rows)
                {
                    // new rows added; duplicate last row

                    var values = Values;

                    for (int row = m_rows; row < rows; row++)
                    {
                        for (int col = 0; col < m_columns; col++)
                        {
                            // For every new row this copies the row just above it. From the second
                            // new row on, that is a row added earlier in this loop, so all new
                            // rows repeat the old last row. If there was no previous row, the cell
                            // becomes 0.0.
                            LookupTableValue value = values.FirstOrDefault(val => val.Row == row - 1 && val.Column == col);
                            values.Add(row, col, (value != null) ? value.Contents : 0.0);
                        }
                    }
                }
                else if (rows < m_rows)
                {
                    // rows removed; remove rows beyond the new number of rows

                    var values = Values;
                    // The matching cells are copied to a list first, because removing from Values
                    // while the query enumerates it would change the collection during
                    // enumeration.
                    var invalidRows = values.Where(val => val.Row >= rows).ToList();

                    foreach (LookupTableValue value in invalidRows)
                        values.Remove(value);
                }

                // The new count becomes the reference for the next change to axis 1.
                m_rows = rows;
            }
        }

        #endregion

        #region axis2

        private static readonly SmartProperty<LookupTableAxis, LookupTable> s_axis2 = CreateProperty<LookupTableAxis, LookupTable>
            (
                lut => lut.Axis2,
                new SetupElementData<LookupTable, LookupTableAxis>()
            );

        /// <summary>
        /// Gets or sets the second axis.
        /// </summary>
        public LookupTableAxis Axis2
        {
            get { return s_axis2.GetValue(this); }

            private set
            {
                // A one-dimensional table cannot be given a second axis.
                if (Dimensions == 1)
                    throw new NotEditableException();

                s_axis2.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when a new <see cref="Axis2"/> value has been assigned to the <see cref="LookupTable"/>.
        /// </summary>
        public event EventHandler Axis2Changed;

        /// <summary>
        /// Raises the <see cref="Axis2Changed"/> event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnAxis2Changed(EventArgs e)
        {
            if (Axis2Changed != null)
                Axis2Changed(this, e);
        }

        /// <summary>
        /// Keeps the value grid sized to the number of axis-2 points, one column per point.
        /// </summary>
        private void axis2_Values_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Same guard as the row handler. m_columns is left as it was before initialization and
            // during undo or redo.
            if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo)
            {
                LookupTableAxisValueCollection collection = sender as LookupTableAxisValueCollection;
                int columns = collection.Count;

                if (columns > m_columns)
                {
                    // new columns added; duplicate last column

                    var values = Values;

                    // Only existing rows get new cells. New rows are added by the axis-1 handler.
                    for (int row = 0; row < m_rows; row++)
                    {
                        for (int col = m_columns; col < columns; col++)
                        {
                            // Every new column copies the column to its left, which may itself
                            // have been added in this loop, so all new columns repeat the old last
                            // column. When there is no previous cell the value is 0.0.
                            LookupTableValue value = values.FirstOrDefault(val => val.Row == row && val.Column == col - 1);
                            values.Add(row, col, (value != null) ? value.Contents : 0.0);
                        }
                    }
                }
                else if (columns < m_columns)
                {
                    // columns dropped; remove columns beyond the new number of columns

                    var values = Values;
                    var invalidColumns = values.Where(val => val.Column >= columns).ToList();

                    foreach (LookupTableValue value in invalidColumns)
                        values.Remove(value);
                }

                // The new count becomes the reference for the next change to axis 2.
                m_columns = columns;
            }
        }

        #endregion

        #region values

        private static readonly SmartProperty<LookupTableValueCollection, LookupTable> s_values = CreateProperty<LookupTableValueCollection, LookupTable>
            (
                lut => lut.Values,
                new PersistedCollectionData<LookupTable, LookupTableValueCollection, LookupTableValue>()
            );

        /// <summary>
        /// Gets the values of the <see cref="LookupTable"/>.
        /// </summary>
        public LookupTableValueCollection Values
        {
            get { return s_values.GetValue(this); }
        }

        #endregion

        #region requirements

        private static readonly SmartProperty<LookupTableRequirement, LookupTable> s_creationRequirement =
            CreateHiddenProperty<LookupTableRequirement, LookupTable>(new SmartPropertyData<LookupTable, LookupTableRequirement>());

        private static readonly SmartProperty<CoreFunctionalityRequirement, LookupTable> s_lookupTableFunctionalityRequirement =
            CreateHiddenProperty<CoreFunctionalityRequirement, LookupTable>(new SmartPropertyData<LookupTable, CoreFunctionalityRequirement>());

        #endregion

        #region mathTree

        /// <summary>
        /// Builds a math tree based on the lookup table axis and value data.  
        /// </summary>
        /// <returns>The math tree.  Caller is responsible for disposing of this object when finished.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
        public MathNode BuildEvaluationTree()
        {
            var a1 = Axis1;
            // Axis 2 is read only for two-dimensional tables, so a one-dimensional tree gets
            // exactly one index.
            var a2 = (Dimensions == 2) ? Axis2 : null;

            var node = new LutNode
            {
                Name = this.Name,
                Lut = new Lut()
                {
                    Values = GetColumnMajorSIValues()
                },
            };

            // Index order is axis 1 first, then axis 2. This matches the rows-inner ordering of
            // the values.
            node.Lut.Indices.Add(AxisToLutIndex(a1));
            if (a2 != null)
                node.Lut.Indices.Add(AxisToLutIndex(a2));

            node.Lut.Values = GetColumnMajorSIValues();

            return node;
        }

        /// <summary>
        /// Builds a linear-fit index with one site per axis point, using the axis interpolation
        /// mode.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
        private static LutIndex AxisToLutIndex(LookupTableAxis axis)
        {
            var collection = axis.Values;
            var values = collection.Select(val => val.Contents).ToArray();

            var index = new LutIndex()
            {
                FitType = FitType.Linear,
                Sites = collection.Count,
                Values = (collection.Inverted) ? Enumerable.Reverse(values).ToArray() : values,
                InterpolationType = axis.InterpolationMode.ToInterpolationType()
            };

            return index;
        }

        /// <summary>
        /// Returns the cells in column-major order, in base units, as the value array of the
        /// evaluation tree.
        /// </summary>
        private double[] GetColumnMajorSIValues()
        {
            double[] valuesArray = null;
            IEnumerable<LookupTableValue> values = GetColumnMajorValues();

            // if we are using a fixed unit, we got to convert our values to SI:
            Quantity tableQuantity = Quantity;
            Unit tableUnit = Unit;
            // With an Undefined quantity or Unit.None, the cell contents are passed through
            // without conversion.
            if (tableQuantity != Quantity.Undefined && tableUnit != Unit.None)
            {
                // Converts from the table unit to base units as value * gain + offset. Example:
                // with gain 1000 and offset 0, a cell of 2.5 becomes 2500.
                double gain = UnitsDatabase.Instance.Gain(tableQuantity,
                    tableUnit, Unit.None);
                double offset = UnitsDatabase.Instance.Offset(tableQuantity,
                    tableUnit, Unit.None);

                valuesArray = values.Select(val => val.Contents * gain + offset).ToArray();
            }
            else
            {
                valuesArray = values.Select(val => val.Contents).ToArray();
            }
            return valuesArray;
        }
        /// <summary>
        /// Orders the cells column-major, reversing the direction of each inverted axis.
        /// </summary>
        private IEnumerable<LookupTableValue> GetColumnMajorValues()
        {
            var axis1Inverted = Axis1.Values.Inverted;
            // A one-dimensional table has only column 0, so axis 2 never counts as inverted there.
            var axis2Inverted = (Dimensions == 2) ? Axis2.Values.Inverted : false;

            IOrderedEnumerable<LookupTableValue> values = null;
            if (!axis1Inverted && !axis2Inverted)
            {
                // Column-major order: columns outer, rows inner. For a 2x2 grid the order is
                // (r0,c0), (r1,c0), (r0,c1), (r1,c1). An inverted axis 1 reverses the rows within
                // each column; an inverted axis 2 reverses the column order.
                values = Values.OrderBy(val => val.Column).ThenBy(val => val.Row);
            }
            else if (axis1Inverted && !axis2Inverted)
            {
                values = Values.OrderBy(val => val.Column).ThenByDescending(val => val.Row);
            }
            else if (!axis1Inverted && axis2Inverted == true)
            {
                values = Values.OrderByDescending(val => val.Column).ThenBy(val => val.Row);
            }
            else
            {
                values = Values.OrderByDescending(val => val.Column).ThenByDescending(val => val.Row);
            }
            return values;

        }

        #endregion

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupTable"/> class.
        /// </summary>
        /// <param name="name">The name of the resource element.</param>
        /// <seealso cref="SetupElement.Name"/>
        public LookupTable(string name) : base (name)
        {
            // Deserialize takes care of the rest:
            Initialize(Quantity.Undefined, string.Empty, 1);
        }

        /// <summary>
        /// The name must be non-empty, and dimensions must be 1 or 2.
        /// </summary>
        private LookupTable(string name, Quantity quantity, string userUnit, int dimensions) : base(name)
        {
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            if (dimensions != 1 && dimensions != 2)
                throw new ArgumentOutOfRangeException("dimensions", LookupTablesResources.Error_UnsupportedNumberOfDimensions);

            // Lookups need to be keyed from very early on -- we disable auto-assigning for all setups that contain LookupTables:

            s_creationRequirement.SetValue(this, new LookupTableRequirement(KeyValidation.None, FixedRequirements.None)
            {
                Key = new LookupTableKey(name)
            }
                );

            Initialize(quantity, userUnit, dimensions);
        }

        private void Initialize(Quantity quantity, string userUnit, int dimensions)
        {
            s_comment.SetValue(this, String.Empty);

            s_quantity.SetValue(this, quantity);
            s_userUnit.SetValue(this, userUnit ?? String.Empty);
            s_dimensions.SetValue(this, dimensions);

            LookupTableAxis axis1 = new LookupTableAxis(LookupTablesResources.Name_Axis1);

            s_axis1.SetValue(this, axis1);
            // The point is added before the handler is attached, and the grid below is built from
            // the resulting count.
            axis1.Values.Add();

            axis1.Values.CollectionChanged += axis1_Values_CollectionChanged;

            LookupTableAxis axis2 = InitializeAxis2(dimensions);

            LookupTableValueCollection values = new LookupTableValueCollection();
            s_values.SetValue(this, values);

            // The grid has one cell per axis-1 point and axis-2 point. A new table starts 1x1 in
            // both one and two dimensions.
            m_rows = axis1.Values.Count;
            // A one-dimensional table has a single column.
            m_columns = (axis2 != null) ? axis2.Values.Count : 1;

            for (int row = 0; row < m_rows; row++)
                for (int col = 0; col < m_columns; col++)
                    values.Add(row, col, 0.0);
            
            s_lookupTableFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement()
            {
                Key = new CoreFunctionalityKey(CoreFunctionality.LookupTables)
            });

        }

        private LookupTableAxis InitializeAxis2(int dimensions)
        {
            // axis 2
            LookupTableAxis axis2 = null;
            if (dimensions == 2)
            {
                axis2 = new LookupTableAxis(LookupTablesResources.Name_Axis2);
                s_axis2.SetValue(this, axis2);
                axis2.Values.Add();
                axis2.Values.CollectionChanged += axis2_Values_CollectionChanged;
            }
            return axis2;
        }

        /// <summary>
        /// Property called by the base (transactions) class when deserializing this object.
        /// </summary>
        /// <param name="reader">Object data reader.</param>
        /// <seealso cref="Serialize(BinaryWriter)"/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Get the version of the LookupTable that is embedded - check if its too new
            // to deserialize safely.
            int embeddedVersion = reader.ReadInt32();

            // Raise an exception if we don't know this version, must be handled
            // by setup serializer.
            if (embeddedVersion > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);

            // The read order here must mirror the write order in Serialize exactly. Version, base
            // data, comment, quantity, user unit, dimensions, axis 1, axis 2 only when
            // two-dimensional, then values.
            s_comment.Read(this, reader);

            s_quantity.Read(this, reader);
            s_userUnit.Read(this, reader);
            // m_unit is not persisted. It is derived here, after both the quantity and the user
            // unit have been read.
            UpdateUnit();

            s_dimensions.Read(this, reader);

            s_axis1.Read(this, reader);
            // The row and column counts are taken from the axes just read, because the collection
            // handlers compare new axis counts against them.
            m_rows = Axis1.Values.Count;

            if (Dimensions == 2)
            {
                // The public constructor initializes a one-dimensional table, so axis 2 and its
                // column handler are created here before s_axis2 is read.
                InitializeAxis2(Dimensions);
                s_axis2.Read(this, reader);
                m_columns = Axis2.Values.Count;
            }
            else
                m_columns = 1;

            s_values.Read(this, reader);
        }

        /// <summary>
        /// Property called by the base (transactions) class when serializing this object.
        /// </summary>
        /// <param name="writer">Object data writer.</param>
        /// <seealso cref="Serialize(BinaryWriter)"/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version comes first so Deserialize can reject newer data before reading anything
            // else. Raise s_currentVersion whenever this layout changes.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_comment.Write(this, writer);

            s_quantity.Write(this, writer);
            s_userUnit.Write(this, writer);

            s_dimensions.Write(this, writer);
            s_axis1.Write(this, writer);

            if (Dimensions == 2)
                s_axis2.Write(this, writer);

            s_values.Write(this, writer);
        }

        /// <summary>
        /// Exports this <see cref="LookupTable"/> instance to the specified stream writer.
        /// </summary>
        /// <param name="writer">The stream writer to export to.</param>
        public void Export(BinaryWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            SetupElementFactory<LookupTable>.Export(writer, this);
        }

        /// <summary>
        /// The toolset will use this string to choose an appropriate icon for display in the configuration explorer.
        /// </summary>
        public override string TypeName
        {
            get
            {
                return LookupTablesResources.Name_LookupTableType;
            }
        }

        /// <summary>
        /// Creates a new custom class for specifying <see cref="ResourceKey"/> instances
        /// that identify <see cref="Resource"/> instances, usually the one containing
        /// this <see cref="ResourceRequirement"/>.
        /// </summary>
        /// <returns>
        /// A new <see cref="ResourceKey"/> instance that can identify this item.
        /// </returns>
        protected sealed override ResourceKey CreateResourceKey()
        {
            return new LookupTableKey(Name);
        }

        /// <summary>
        /// Property that is called by the base (transactions) class when a new name
        /// has been assigned to the element.
        /// </summary>
        /// <seealso cref="SetupElement.Name"/>
        /// <seealso cref="Resource.Name"/>
        /// <seealso cref="Record.Name"/>
        public new string Name
        {
            get { return base.Name; }
            set
            {
                if (LockedByParent) throw new NotEditableException();
                base.Name = value;
            }
        }

        /// <summary>
        /// Gets or sets the comment that describes the <see cref="LookupTable"/>.
        /// </summary>
        /// <exception cref="NotEditableException">the element contains read-only data.</exception>
        public string Comment
        {
            get
            {
                return s_comment.GetValue(this);
            }
            set
            {
                if (LockedByParent) throw new NotEditableException();
                s_comment.SetValue(this, value);
            }
        }

        /// <summary>
        /// Gets or sets the quantity measured by the <see cref="LookupTable"/>.
        /// </summary>
        public Quantity Quantity
        {
            get { return s_quantity.GetValue(this); }
            set
            {
                if (LockedByParent) throw new NotEditableException();

                // Assigning the current quantity records no undo step and leaves the unit as it
                // is.
                if (s_quantity.GetValue(this) != value)
                {
                    using (GetUndoToken(LookupTablesResources.Undo_SetQuantity))
                    {
                        s_quantity.SetValue(this, value);

                        // An unrecognised user unit is replaced by the quantity's default
                        // abbreviation, or by an empty string when the quantity is Undefined.
                        if (!UpdateUnit())
                            s_userUnit.SetValue(this,
                                value != Quantity.Undefined
                                    ? s_unitsDatabase.UnitAbbr(value)
                                    : string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the unit of measurement used to display the lookup table values.
        /// </summary>
        /// <remarks>
        /// The unit of measurement applies to all values in the lookup table.
        /// </remarks>
        public string UserUnit
        {
            get { return s_userUnit.GetValue(this); }
            set
            {
                if (LockedByParent) throw new NotEditableException();
                s_userUnit.SetValue(this, value ?? String.Empty);
            }
        }

        /// <summary>
        /// Gets the unit of measurement used to display the lookup table values.
        /// </summary>
        public DordaVio.Unit Unit
        {
            get { return m_unit; }

            set
            {
                if (LockedByParent) throw new NotEditableException();

                if (m_unit != value)
                {
                    m_unit = value;

                    // With an Undefined quantity, only m_unit changes and UserUnit is left as it
                    // is.
                    if (this.Quantity != Quantity.Undefined)
                        s_userUnit.SetValue(this, s_unitsDatabase.UnitAbbr(this.Quantity, value));

                    OnUnitChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets the number of axes.
        /// </summary>
        /// <remarks>
        /// The number of dimensions determines whether the lookup table is one dimensional or two dimensional.
        /// </remarks>
        public int Dimensions
        {
            get { return s_dimensions.GetValue(this); }
            set
            {
                if (LockedByParent) throw new NotEditableException();
                else if (value != 1 && value != 2) throw new ArgumentOutOfRangeException("value", LookupTablesResources.Error_UnsupportedNumberOfDimensions);

                // Assigning the current value changes nothing and records no undo step.
                if (value != Dimensions)
                {
                    using (UndoRedoToken token = GetUndoToken(LookupTablesResources.Undo_SetDimensions))
                    {
                        s_dimensions.SetValue(this, value);

                        if (value == 1)
                        {
                            LookupTableAxis axis2 = Axis2;

                            if (axis2 != null)
                            {
                                // The handler is detached before axis 2 is dropped, so changes to
                                // that axis no longer touch the grid.
                                axis2.Values.CollectionChanged -= axis2_Values_CollectionChanged;
                                s_axis2.SetValue(this, null);
                                m_columns = 1;
                            }

                            var values = Values;
                            // Only column 0 is kept when the table becomes one-dimensional.
                            var invalidColumns = values.Where(val => val.Column > 0).ToList();

                            foreach (LookupTableValue invalidValue in invalidColumns)
                                values.Remove(invalidValue);
                        }
                        else
                        {
                            // initialize second axis:
                            LookupTableAxis axis2 = new LookupTableAxis(LookupTablesResources.Name_Axis2);
                            s_axis2.SetValue(this, axis2);
                            axis2.Values.Add();
                            axis2.Values.CollectionChanged += axis2_Values_CollectionChanged;
                        }

                        // Raised both when axis 2 is removed and when it is created.
                        OnAxis2Changed(EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the <see cref="ResourceKey"/> of the <see cref="LookupTableRequirement"/> instance
        /// (if any) assigned to this instance.
        /// </summary>
        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);

            UpdateCreationRequirement();
        }

        private void UpdateCreationRequirement()
        {
            LookupTableRequirement requirement = s_creationRequirement.GetValue(this);

            if (requirement != null)
            {
                string name = Name;
                // An empty name clears the requirement key instead of creating a key with an empty
                // name.
                requirement.Key = (String.IsNullOrEmpty(name)) ? null : new LookupTableKey(name);
            }
        }

        /// <summary>
        /// Returns the full name of the type that resource keys must be, when used to
        /// identify the <see cref="Resource"/> instance.
        /// </summary>
        /// <value>This is a <see cref="LookupTableKey"/>.</value>
        /// <seealso cref="CreateResourceKey"/>
        protected override Type ResourceKeyType
        {
            get { return typeof(LookupTableKey); }
        }

        /// <summary>
        /// Validates the element and checks that the user unit is not too long.
        /// </summary>
        protected override void OnValidate()
        {
            // Errors are cleared first, so a user unit that has since been shortened does not keep
            // an old error.
            ClearErrorsForProperty(s_userUnit);

            base.OnValidate();

            // check that the user unit is not too long
            string userUnit = UserUnit;
            // User units longer than 31 characters are reported as a severe validation error. An
            // empty unit is never flagged.
            if (!string.IsNullOrEmpty(userUnit) && userUnit.Length > 31)
                AddErrorForProperty(s_userUnit, new ValidationResult(this, LookupTablesResources.Error_UserUnitTooLong,
                    ValidationSeverity.Error));
        }
    }
}
