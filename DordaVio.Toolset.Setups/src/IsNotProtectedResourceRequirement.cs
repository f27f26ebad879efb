using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  /// Defines whether a <see cref="Resource"/> is not protected.
  /// </summary>
  public class IsNotProtectedResourceRequirement : ResourceRequirement
  {
    /// <summary>
    /// The current persistence version.
    /// </summary>
    private const Int32 s_currentVersion = 1;

    /// <summary>
    /// Initialises a new instance of the <see cref="IsNotProtectedResourceRequirement"/> class.
    /// </summary>
    /// <param name="usage">The usage of the resource requirement.</param>
    /// <param name="fixedRequirements">The fixed requirements flags.</param>
    public IsNotProtectedResourceRequirement(
      UsageRestrictions            usage,
      FixedRequirements            fixedRequirements)
      : base (
      usage,
      fixedRequirements)
    {
    }

    /// <summary>
    /// Deserializes the specified reader.
    /// </summary>
    /// <param name="reader">The reader.</param>
    protected override void Deserialize(BinaryReader reader)
    {
      // The version comes first because Serialize writes it before the base data. Only versions
      // above 1 are rejected; older or equal versions go on to the base fields.
      if (reader.ReadInt32() > s_currentVersion)
      {
        throw new PersistenceVersionTooNewException(SetupElement.PersistenceVersionTooNew);
      }

      base.Deserialize(reader);
    }

    /// <summary>
    /// Serializes the specified writer.
    /// </summary>
    /// <param name="writer">The writer.</param>
    protected override void Serialize(BinaryWriter writer)
    {
      // This must stay ahead of base.Serialize, so that Deserialize can read and check it before
      // any base field.
      writer.Write(s_currentVersion);

      base.Serialize(writer);
    }

    #region ResourceRequirement implementation
    /// <summary>
    /// This method is defined to determine whether a specified <see cref="Resource"/> meets the this requirement.
    /// </summary>
    /// <param name="resource">The candidate resource.</param>
    /// <returns>A collection of <see cref="ValidationResult"/>, providing the validation results.</returns>
    public override System.Collections.Generic.IEnumerable<ValidationResult> ValidateResource(Resource resource)
    {
      // The method builds a list rather than yielding, so a null resource throws at the call, not
      // on first enumeration.
      if (resource == null)
      {
        throw new ArgumentNullException("resource");
      }

      List<ValidationResult> results = new List<ValidationResult>();
      if (resource.IsProtected)
      {
        results.Add (new ValidationResult (resource, 
          String.Format (CultureInfo.CurrentCulture, SetupsResources.IsNotProtectedResourceRequirementDescription, resource.Key.Name),
          ValidationSeverity.Error));
      }
      // An unprotected resource gives an empty list, never null.
      return results;
    }
    #endregion
    
    #region Exposed public properties

    /// <summary>
    /// Gets or sets the resource key.
    /// </summary>
    public ResourceKey Key
    {
      get
      {
        // Key has no storage of its own; it reads and writes the same ResourceKey as the base.
        return this.ResourceKey;
      }
      set
      {
        this.ResourceKey = value;
      }
    }
    #endregion
  }
}
