/*
 * Describes a requirement for an LED configuration resource that can also insist the chosen
 * configuration belong to one cluster category. The category and a flag saying whether that
 * constraint applies are persisted after the base data behind a version number. ValidateResource
 * adds an error when the flag is set and the categories differ.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Leds {
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core",false)]
  public class LedConfigurationRequirement : ResourceRequirement<LedConfiguration> {
    #region MEMBERS
    private static readonly SmartProperty<Guid, LedConfigurationRequirement>
      s_clusterCategory;
    private static readonly SmartProperty<bool, LedConfigurationRequirement>
      s_clusterCategoryConstraintApplies;
    private const int s_currentVersion = 1;
    #endregion


    #region .CTOR
    /// <summary>
    /// Both properties raise OnChanged with empty arguments when their value changes.
    /// </summary>
    static LedConfigurationRequirement() {
      s_clusterCategory =
        CreateProperty(
          requirement => requirement.ClusterCategory,
          new PersistedGuidData<LedConfigurationRequirement>(
            (requirement, clusterCategory) => requirement.OnChanged(EventArgs.Empty)));
      s_clusterCategoryConstraintApplies =
        CreateProperty(
          requirement => requirement.ClusterCategoryConstraintApplies,
          new PersistedBooleanData<LedConfigurationRequirement>(
            (requirement, clusterCategoryConstraintApplies) => requirement.OnChanged(EventArgs.Empty)));
    }

    public LedConfigurationRequirement(
      KeyValidation validation, FixedRequirements fixedRequirements)
      : base(UsageRestrictions.None, validation, fixedRequirements) {
      // A new requirement starts unconstrained: empty category and flag false.
      s_clusterCategory.SetValue(this, Guid.Empty);
      s_clusterCategoryConstraintApplies.SetValue(this, false);
    }
    #endregion


    #region OVERRIDES
    [SuppressMessage(
      "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Deserialize(BinaryReader reader) {
      int version = reader.ReadInt32();
      // Versions above 1, the current version, are rejected before any base data is read.
      if(version > 1) {
        throw new IOException(PersistenceVersionTooNew);
      }
      base.Deserialize(reader);
      s_clusterCategory.Read(this, reader);
      s_clusterCategoryConstraintApplies.Read(this, reader);
    }

    [SuppressMessage(
      "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override void Serialize(BinaryWriter writer) {
      writer.Write(s_currentVersion);
      base.Serialize(writer);
      s_clusterCategory.Write(this, writer);
      s_clusterCategoryConstraintApplies.Write(this, writer);
    }
    #endregion


    #region DATA
    public Guid ClusterCategory {
      get { return s_clusterCategory.GetValue(this); }
      set {
        if(IsReadOnly) {
          throw new NotEditableException();
        }
        // Assigning a category also turns the constraint on; the write runs when the value differs
        // or the constraint is off, so assigning category X to an unconstrained requirement
        // already holding X still sets the flag to true.
        if((ClusterCategory != value) || !ClusterCategoryConstraintApplies) {
          using(GetUndoToken(LedsResources.UndoToken_SetClusterCategory)) {
            s_clusterCategory.SetValue(this, value);
            s_clusterCategoryConstraintApplies.SetValue(this, true);
          }
        }
      }
    }

    public bool ClusterCategoryConstraintApplies {
      get { return s_clusterCategoryConstraintApplies.GetValue(this); }
      set {
        if(IsReadOnly) {
          throw new NotEditableException();
        }
        // Turning the flag off keeps the stored category, which applies again once the flag is set
        // back to true.
        s_clusterCategoryConstraintApplies.SetValue(this, value);
      }
    }

    public LedConfigurationKey Key {
      // The cast throws if the underlying ResourceKey is not an LedConfigurationKey.
      get { return (LedConfigurationKey)ResourceKey; }
      set { ResourceKey = value; }
    }

    [SuppressMessage(
      "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected override string GetWrongResourceTypeErrorMessage(Resource resource) {
      return string.Format(CultureInfo.CurrentCulture,
                           LedsResources.ResourceIsNotAnLedConfiguration, resource.Name);
    }

    public override IEnumerable<ValidationResult> ValidateResource(Resource resource) {
      // Base results are kept; a resource that is not an LedConfiguration gets only those results.
      var result = new List<ValidationResult>(base.ValidateResource(resource));
      var configuration = resource as LedConfiguration;
      // A category mismatch is reported as an error only while the constraint applies.
      if((configuration != null) && ClusterCategoryConstraintApplies && (configuration.ClusterCategory != ClusterCategory)) {
        result.Add(
          new ValidationResult(
            Parent,
            string.Format(CultureInfo.CurrentCulture, LedsResources.WrongClusterCategory, configuration.Name),
            ValidationSeverity.Error));
      }
      return result;
    }

    protected override string GetResourceTypeDisplayName() {
      return ResourceKey.GetTypeDisplayName(typeof(LedConfigurationKey));
    }
    #endregion
  }
}
