using System;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.CanPorts
{
  /// <summary>
  /// Defines a validation for CanBus id's.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public class CanIdValidation<TSetupElement> : ValueValidation<Int32, TSetupElement>
    where TSetupElement : SetupElement
  {
    #region Data Fields
    /// <summary>
    /// This is the 29-bit extended identifier limit (2^29 − 1). The limit below is the 11-bit
    /// standard one (2^11 − 1).
    /// </summary>
    private const Int32 s_maxExtendedCanIdentifier = 536870911;
    private const Int32 s_maxStandardCanIdentifier = 2047;
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="CanIdValidation{TSetupElement}"/> class.
    /// </summary>
    /// <param name="isExtendedIdentifier">A boolean indicating whether or not
    /// the canidentifier is an extended identifier.</param>
    public CanIdValidation(Func<TSetupElement, Boolean> isExtendedIdentifier)
    {
      // The delegate is called at every validation, so null is rejected here instead of failing
      // later.
      if (isExtendedIdentifier == null)
      {
        throw new ArgumentNullException("isExtendedIdentifier");
      }

      // Negative identifiers are invalid for both frame types.
      AddValidator(new Setups.Validators.ComparableValidator<Int32, TSetupElement>
        (0, Setups.Validators.ComparisonKind.GreaterThanOrEqualTo,
        CanPortsResources.CanIdentifierInvalid));

      // The limit is chosen per element at validation time, so changing its frame type changes the
      // check. An identifier of 3000 passes for extended frames but fails for standard ones.
      AddValidator(new Setups.Validators.ComparableToValidator<Int32, TSetupElement>(settings =>
        ((isExtendedIdentifier(settings)) ? s_maxExtendedCanIdentifier :
        s_maxStandardCanIdentifier),
        Setups.Validators.ComparisonKind.LessThanOrEqualTo,
        CanPortsResources.CanIdentifierNotValidForFrameType));
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CanIdValidation{TSetupElement}"/> class.
    /// </summary>
    /// <param name="isExtendedIdentifier">A boolean indicating whether or not
    /// the canidentifier is an extended identifier.</param>
    public CanIdValidation(Boolean isExtendedIdentifier)
    {
      AddValidator(new Setups.Validators.ComparableValidator<Int32, TSetupElement>
        (0, Setups.Validators.ComparisonKind.GreaterThanOrEqualTo,
        CanPortsResources.CanIdentifierInvalid));

      // Here the frame type is fixed when the validation is constructed.
      AddValidator(new Setups.Validators.ComparableValidator<Int32, TSetupElement>
        ((isExtendedIdentifier) ? s_maxExtendedCanIdentifier : s_maxStandardCanIdentifier,
        Setups.Validators.ComparisonKind.LessThanOrEqualTo,
        CanPortsResources.CanIdentifierNotValidForFrameType));
    }
    #endregion // Constructors
  }
}
