using System;
using System.IO;

namespace DordaVio.Toolset.Setups.Functions
{
	/// <summary>
	/// A term of a polynomial: the coefficient of the input raised to an order.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public sealed class Coefficient : SetupElement
	{
		private const int s_currentVersion = 1;
		private static readonly SmartProperty<int, Coefficient> s_order =
			CreateProperty(coefficient => coefficient.Order, new PersistedIntegerData<Coefficient>((coefficient, order) => coefficient.OrderChanged?.Invoke(coefficient, EventArgs.Empty)));
		private static readonly SmartProperty<double, Coefficient> s_value =
			CreateProperty(coefficient => coefficient.Value, new PersistedDoubleData<Coefficient>((coefficient, value) => coefficient.ValueChanged?.Invoke(coefficient, EventArgs.Empty)));

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader.ReadInt32() > s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_order.Read(this, reader);
			s_value.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_order.Write(this, writer);
			s_value.Write(this, writer);
		}

		/// <summary>Gets or sets the power of the input the coefficient multiplies.</summary>
		public int Order
		{
			get => s_order.GetValue(this);
			set
			{
				if (LockedByParent)
					throw new NotEditableException();
				s_order.SetValue(this, value);
			}
		}

		/// <summary>Gets or sets the coefficient.</summary>
		public double Value
		{
			get => s_value.GetValue(this);
			set
			{
				if (LockedByParent)
					throw new NotEditableException();
				s_value.SetValue(this, value);
			}
		}

		public event EventHandler OrderChanged;

		public event EventHandler ValueChanged;

		protected override void OnValidate()
		{
			base.OnValidate();
			if (Order < 0)
				AddErrorForProperty(s_order, new ValidationResult(this, FunctionsResources.PolynomialOrderMustBePositive, ValidationSeverity.Error));
			else if (Order > 15)
				AddErrorForProperty(s_order, new ValidationResult(this, FunctionsResources.PolynomialOrderTooLarge, ValidationSeverity.Error));
			if (double.IsNaN(Value) || double.IsInfinity(Value))
				AddErrorForProperty(s_value, new ValidationResult(this, FunctionsResources.PolynomialCoefficientMustBeFinite, ValidationSeverity.Error));
			else if (Value == 0)
				AddErrorForProperty(s_value, new ValidationResult(this, FunctionsResources.PolynomialCoefficientZeroWarning, ValidationSeverity.Warning));
		}
	}
}
