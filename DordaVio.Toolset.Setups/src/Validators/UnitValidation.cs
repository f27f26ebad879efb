/*
 * Validates a Unit value with a single UnitValidator, which tests the unit against the quantity
 * that getQuantity returns for the parent element.
 */
using System;
using Research = DordaVio;

namespace DordaVio.Toolset.Setups.Validators
{
  /// <summary>
  /// Setups validation process.
  /// </summary>
  /// <typeparam name="TSetupElement">Element type to be validated.</typeparam>
  public class UnitValidation<TSetupElement>
    : ValueValidation<Research.Unit, TSetupElement> where TSetupElement : SetupElement
  {
    public UnitValidation(Func<TSetupElement, Research.Quantity> getQuantity)
    {
      if (getQuantity == null) throw new ArgumentNullException("getQuantity");

      AddValidator(new UnitValidator<TSetupElement>(getQuantity));
    }
  }
}
