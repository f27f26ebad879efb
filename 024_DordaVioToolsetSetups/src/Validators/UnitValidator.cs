using System;
using System.Globalization;

namespace DordaVio.Toolset.Setups.Validators
{
  /// <summary>
  /// This validator checks that the unit is compatible with a quantity.
  /// </summary>
  /// <typeparam name="TSetupElement">Type of parent setup element to which values being validated belong.</typeparam>
  public class UnitValidator<TSetupElement>
    : ValueValidator<DordaVio.Unit, TSetupElement>
    where TSetupElement : SetupElement
  {
    public UnitValidator(Func<TSetupElement, DordaVio.Quantity> getQuantity)
    {
      if (getQuantity == null) throw new ArgumentNullException("getQuantity");

      m_getQuantity = getQuantity;
    }

    /// <summary>
    /// Validate value.
    /// </summary>
    /// <param name="parent">Parent setup element.</param>
    /// <param name="value">Value to be checked.</param>
    /// <returns>Validation result.</returns>
    public override ValidationResult Validate(TSetupElement parent, DordaVio.Unit value)
    {
      ValidationResult result = null;
      var quantity = m_getQuantity(parent);

      // The units database decides: (Unit)0, Unit.None, is the unit of the user-type quantity
      // (Quantity)0 only, as channels of that quantity get it (see BaseMathChannel), and invalid for
      // every other quantity.
      if (!s_UnitsDatabase.IsValidUnit(quantity, value))
        result = new ValidationResult(parent, string.Format(CultureInfo.CurrentCulture,
          ValidatorsResources.UnitNotValidForQuantity, s_UnitsDatabase.QuantityDesc(quantity)), ValidationSeverity.Error);

      return result;
    }

    /// <summary>
    /// One database instance is shared by every validator of each closed generic type.
    /// </summary>
    static readonly DordaVio.UnitsDatabase s_UnitsDatabase = new DordaVio.UnitsDatabase();
    private readonly Func<TSetupElement, DordaVio.Quantity> m_getQuantity;
  }
}
