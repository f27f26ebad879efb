/*
 * Describes the need for a push button resource and names which of the button's operations a press
 * should trigger. The operation name is a persisted string property whose changes raise OnChanged.
 * It is written after the base requirement's data and behind a version number. When the
 * requirement is enabled, validation checks the name against PushButton.AvailableOperations, while
 * resource-level checks add nothing beyond the base class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Buttons;

namespace DordaVio.Toolset.Setups.Buttons
{
  /// <summary>
  /// Defines the requirement for a <see cref="PushButton"/>
  /// <see cref="Resource"/>.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public class PushButtonRequirement : ResourceRequirement<PushButton>
  {
    #region Data Fields
    /// <summary>
    /// Serialize writes this value first, and Deserialize rejects any stream whose stored version
    /// is higher.
    /// </summary>
    private const Int32 s_currentVersion = 1;
    #endregion

    #region Property Definitions
    private static readonly SmartProperty<String, PushButtonRequirement>
      s_buttonPressOperation =
      CreateProperty((PushButtonRequirement requirement) =>
        requirement.ButtonPressOperation,
      new PersistedStringData<PushButtonRequirement>((requirement, state) =>
        {
          requirement.OnChanged(EventArgs.Empty);
        }));
    #endregion

    #region Constructors
    public PushButtonRequirement(KeyValidation validation,
      FixedRequirements fixedRequirements)
      : base(UsageRestrictions.None, validation, fixedRequirements)
    {}
    #endregion // Constructors

    #region Overrides
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Deserialize(BinaryReader reader)
    {
      // Reading must follow the same order as Serialize (version, base data, operation name), or
      // later fields are read from the wrong position.
      Int32 version = reader.ReadInt32();
      if(version > s_currentVersion)
      {
        throw new IOException(PersistenceVersionTooNew);
      }

      base.Deserialize(reader);
      s_buttonPressOperation.Read(this, reader);
    }

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(BinaryWriter writer)
    {
      writer.Write(s_currentVersion);
      base.Serialize(writer);
      s_buttonPressOperation.Write(this, writer);
    }
    #endregion // Overrides

    #region Properties
    #region Key

    /// <summary>
    /// Gets or sets the key of the resource that corresponds with this requirement.
    /// </summary>
    public PushButtonKey Key
    {
      get
      {
        // The as-cast yields null, rather than throwing, when the base holds a key of another
        // type.
        return base.ResourceKey as PushButtonKey;
      }
      set
      {
        base.ResourceKey = value;
      }
    }
    #endregion // Key

    #region ButtonPressOperation
    public String ButtonPressOperation
    {
      get
      {
        return s_buttonPressOperation.GetValue(this);
      }
      set
      {
        // Writes are refused while read-only; a successful set stores the name and raises
        // OnChanged through the property definition.
        if(IsReadOnly == false)
        {
          s_buttonPressOperation.SetValue(this, value);
        }
        else
        {
          throw new NotEditableException();
        }
      }
    }
    #endregion // ButtonPressOperation

    #endregion // Properties

    #region Methods
    #region ValidateResource
    public override IEnumerable<ValidationResult> ValidateResource(Resource resource)
    {
      // Nothing is checked here; the operation name is checked in OnValidate instead.
      return Enumerable.Empty<ValidationResult>();
    }
    #endregion
    #endregion

    #region Overrides
    protected override void OnValidate()
    {
      // Old errors on the operation are cleared first so a corrected value does not keep them;
      // base validation then runs before the checks below.
      this.ClearErrorsForProperty(s_buttonPressOperation);

      base.OnValidate();

      // Disabled requirements skip these checks. A null or empty name gets the not-configured
      // error; any other name missing from AvailableOperations gets the invalid-state error with
      // the name inserted.
      if(IsEnabled)
      {
        String operation = ButtonPressOperation;
        if(String.IsNullOrEmpty(operation))
        {
          AddErrorForProperty(s_buttonPressOperation,
            new ValidationResult(Parent,
            ButtonsResources.NoStateConfiguredForPushButton,
            ValidationSeverity.Error));
        }
        else if(PushButton.AvailableOperations.Contains(operation) == false)
        {
          AddErrorForProperty(s_buttonPressOperation,
            new ValidationResult(Parent,
            String.Format(CultureInfo.CurrentCulture,
            ButtonsResources.InvalidStateConfiguredForPushButton,
            operation),
            ValidationSeverity.Error));
        }
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override String GetWrongResourceTypeErrorMessage(Resource resource)
    {
      return String.Format(CultureInfo.CurrentCulture,
        ButtonsResources.ResourceIsNotAPushButton, resource.Name);
    }

    #endregion

    protected override string GetResourceTypeDisplayName()
    {
      // Reuses the display name that PushButtonKey registers in its static constructor.
      return ResourceKey.GetTypeDisplayName(typeof(PushButtonKey));
    }
  }
}
