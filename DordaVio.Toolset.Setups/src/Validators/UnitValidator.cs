using System;
using System.Globalization;
using Research = DordaVio;

namespace DordaVio.Toolset.Setups.Validators
{
  /// <summary>
  /// This validator checks that the unit is compatible with a quantity.
  /// </summary>
  /// <typeparam name="TSetupElement">Type of parent setup element to which values being validated belong.</typeparam>
  public class UnitValidator<TSetupElement>
    : ValueValidator<Research.Unit, TSetupElement>
    where TSetupElement : SetupElement
  {
    public UnitValidator(Func<TSetupElement, Research.Quantity> getQuantity)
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
    public override ValidationResult Validate(TSetupElement parent, Research.Unit value)
    {
      ValidationResult result = null;
      var quantity = m_getQuantity(parent);

      // The units database decides: Unit.None (no unit, the base unit) is valid for every quantity,
      // as a unitless channel content, a math channel of no quantity and an input's voltage channel have it.
      if (!s_UnitsDatabase.IsValidUnit(quantity, value))
        result = new ValidationResult(parent, string.Format(CultureInfo.CurrentCulture,
          ValidatorsResources.UnitNotValidForQuantity, s_UnitsDatabase.QuantityDesc(quantity)), ValidationSeverity.Error);

      return result;
    }

    /// <summary>
    /// One database instance is shared by every validator of each closed generic type.
    /// </summary>
    static readonly Research.UnitsDatabase s_UnitsDatabase = new Research.UnitsDatabase();
    private readonly Func<TSetupElement, Research.Quantity> m_getQuantity;
  }
}
