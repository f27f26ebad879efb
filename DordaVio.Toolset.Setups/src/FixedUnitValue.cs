using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A number of a setup with its quantity and unit (e.g. a threshold of 12.5 V), kept in a data type of the device
	/// and stored on the device in a fixed storage unit.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public class FixedUnitValue : SetupElement
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<double, FixedUnitValue> s_contents =
			CreateProperty(value => value.Contents, new PersistedDoubleData<FixedUnitValue>((value, contents) => value.OnContentsChanged(EventArgs.Empty)));
		private static readonly SmartProperty<Quantity, FixedUnitValue> s_quantity =
			CreateProperty(value => value.Quantity, new EnumData<FixedUnitValue, Quantity>((value, quantity) => value.OnQuantityChanged(EventArgs.Empty)));
		private static readonly SmartProperty<Unit, FixedUnitValue> s_unit =
			CreateProperty(value => value.Unit, new EnumData<FixedUnitValue, Unit>((value, unit) => value.OnUnitChanged(EventArgs.Empty)));
		private static readonly SmartProperty<int, FixedUnitValue> s_decimalPlaces =
			CreateProperty(value => value.DecimalPlaces, new PersistedIntegerData<FixedUnitValue>((value, places) => value.OnDecimalPlacesChanged(EventArgs.Empty)));
		private static readonly SmartProperty<bool, FixedUnitValue> s_isEditable =
			CreateHiddenProperty(new SmartPropertyData<FixedUnitValue, bool>());

		/// <summary>
		/// Initializes a new instance of the <see cref="FixedUnitValue"/> class.
		/// </summary>
		/// <param name="dataType">The data type the value is kept in on the device.</param>
		/// <param name="quantity">The quantity of the value.</param>
		/// <param name="unit">The unit the value is shown and entered in.</param>
		/// <param name="storageUnit">The unit the value is kept in on the device.</param>
		public FixedUnitValue(DataType dataType, Quantity quantity, Unit unit, Unit storageUnit)
		{
			DataType = dataType;
			StorageUnit = storageUnit;
			s_quantity.SetValue(this, quantity);
			s_unit.SetValue(this, unit);
			s_decimalPlaces.SetValue(this, dataType.IsFloatingPoint() ? 2 : 0);
			s_isEditable.SetValue(this, true);
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.ReadInt32() > s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_quantity.Read(this, reader);
			s_unit.Read(this, reader);
			s_contents.Read(this, reader);
			s_decimalPlaces.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_quantity.Write(this, writer);
			s_unit.Write(this, writer);
			s_contents.Write(this, writer);
			s_decimalPlaces.Write(this, writer);
		}

		/// <summary>Gets the data type the value is kept in on the device.</summary>
		public DataType DataType { get; }

		/// <summary>Gets the unit the value is kept in on the device.</summary>
		public Unit StorageUnit { get; }

		/// <summary>Gets or sets a value indicating whether the value can be changed.</summary>
		public bool IsEditable
		{
			get => !LockedByParent && s_isEditable.GetValue(this);
			set => s_isEditable.SetValue(this, value);
		}

		/// <summary>Gets or sets the number, in <see cref="Unit"/>.</summary>
		public double Contents
		{
			get => s_contents.GetValue(this);
			set
			{
				if (!IsEditable)
					throw new NotEditableException();
				s_contents.SetValue(this, value);
			}
		}

		/// <summary>Gets or sets the quantity of the value.</summary>
		public Quantity Quantity
		{
			get => s_quantity.GetValue(this);
			protected set
			{
				using (GetUndoToken(Properties.Resources.UndoToken_SetQuantity))
				{
					s_quantity.SetValue(this, value);
					if (!UnitsDatabase.Instance.IsValidUnit(value, Unit))
						s_unit.SetValue(this, UnitsDatabase.Instance.DefaultUnit(value));
				}
			}
		}

		/// <summary>Gets or sets the unit the value is shown and entered in.</summary>
		public Unit Unit
		{
			get => s_unit.GetValue(this);
			protected set
			{
				if (!IsEditable)
					throw new NotEditableException();
				s_unit.SetValue(this, value);
			}
		}

		/// <summary>Gets or sets the number of decimal places shown.</summary>
		public int DecimalPlaces
		{
			get => s_decimalPlaces.GetValue(this);
			set
			{
				if (!IsEditable)
					throw new NotEditableException();
				s_decimalPlaces.SetValue(this, value);
			}
		}

		public event EventHandler ContentsChanged;

		public event EventHandler QuantityChanged;

		public event EventHandler UnitChanged;

		public event EventHandler DecimalPlacesChanged;

		protected virtual void OnContentsChanged(EventArgs e) => ContentsChanged?.Invoke(this, e);

		protected virtual void OnQuantityChanged(EventArgs e) => QuantityChanged?.Invoke(this, e);

		protected virtual void OnUnitChanged(EventArgs e) => UnitChanged?.Invoke(this, e);

		protected virtual void OnDecimalPlacesChanged(EventArgs e) => DecimalPlacesChanged?.Invoke(this, e);

		/// <summary>Checks whether the number fits in the range of a data type.</summary>
		/// <param name="dataType">The data type the number is to be kept in.</param>
		/// <param name="isMaximum">Set to true if the number is above the greatest value of the type.</param>
		/// <param name="isMinimum">Set to true if the number is below the least value of the type.</param>
		public void CheckRangeForType(DataType dataType, out bool isMaximum, out bool isMinimum)
		{
			var contents = Contents;
			isMaximum = contents > dataType.MaxValue();
			isMinimum = contents < dataType.MinValue();
		}

		/// <summary>Gets a value indicating whether the number can be kept exactly in a data type: inside its range, and whole for an integer type.</summary>
		public bool IsValueValidForType(DataType dataType)
		{
			CheckRangeForType(dataType, out var isMaximum, out var isMinimum);
			if (isMaximum || isMinimum || double.IsNaN(Contents))
				return false;
			return dataType.IsFloatingPoint() || Math.Floor(Contents) == Contents;
		}

		/// <summary>Gets the quantities the value may have; empty for any.</summary>
		protected virtual IEnumerable<Quantity> AllowedQuantities => Enumerable.Empty<Quantity>();

		/// <summary>Gets the quantities the value must not have.</summary>
		protected virtual IEnumerable<Quantity> DisallowedQuantities => Enumerable.Empty<Quantity>();

		protected override void OnValidate()
		{
			base.OnValidate();
			var quantity = Quantity;
			var allowed = AllowedQuantities.ToList();
			if (allowed.Count > 0 && !allowed.Contains(quantity))
				AddErrorForProperty(s_quantity, new ValidationResult(this, string.Format(CultureInfo.CurrentCulture, Properties.Resources.ValueQuantityNotAllowed, quantity), ValidationSeverity.Error));
			else if (DisallowedQuantities.Contains(quantity))
				AddErrorForProperty(s_quantity, new ValidationResult(this, string.Format(CultureInfo.CurrentCulture, Properties.Resources.ValueQuantityDisallowed, quantity), ValidationSeverity.Error));

			if (double.IsNaN(Contents) || double.IsInfinity(Contents))
				AddErrorForProperty(s_contents, new ValidationResult(this, string.Format(CultureInfo.CurrentCulture, Properties.Resources.NotANumber, Contents), ValidationSeverity.Error));

			if (DecimalPlaces < 0)
				AddErrorForProperty(s_decimalPlaces, new ValidationResult(this, Properties.Resources.NumberOfDecimalPlacesMustNotBeNegative, ValidationSeverity.Error));
			else if (DecimalPlaces > 10)
				AddErrorForProperty(s_decimalPlaces, new ValidationResult(this, Properties.Resources.NumberOfDecimalPlacesMustNotBeGreaterThanTen, ValidationSeverity.Error));
		}
	}
}
