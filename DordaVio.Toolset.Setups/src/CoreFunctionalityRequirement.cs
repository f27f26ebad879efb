using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  ///   Describes a requirement for a <see cref="CoreFunctionality" /> resource.
  /// </summary>
  public class CoreFunctionalityRequirement : ResourceRequirement<CoreFunctionality>
  {
    /// <summary>
    ///   The current version number of this <see cref="CoreFunctionalityRequirement" />.
    /// </summary>
    private const int s_currentVersion = 1;

    /// <summary>
    ///   Initializes a new <see cref="CoreFunctionalityRequirement"/>.
    /// </summary>
    public CoreFunctionalityRequirement()
      : base(UsageRestrictions.AlwaysRequiredOnSystem, KeyValidation.ErrorWhenNoKey, FixedRequirements.RequiredOnSystem)
    {
    }

    /// <summary>
    ///   Deserializes the instance from a <see cref="BinaryReader" />.
    /// </summary>
    /// <param name="reader">The <see cref="BinaryReader" /> instance deserialized from.</param>
    protected override void Deserialize(BinaryReader reader)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");

      // Any version up to s_currentVersion is accepted. A newer one stops the read before base
      // fields are touched.
      if (reader.ReadInt32() > s_currentVersion)
        throw new PersistenceVersionTooNewException(SetupElement.PersistenceVersionTooNew);

      base.Deserialize(reader);
    }

    /// <summary>
    ///   Serializes the instance to a <see cref="BinaryWriter" />.
    /// </summary>
    /// <param name="writer">The <see cref="BinaryWriter" />s instance serialized to.</param>
    protected override void Serialize(BinaryWriter writer)
    {
      if (writer == null)
        throw new ArgumentNullException("writer");

      // The version is written first, which is the order Deserialize expects.
      writer.Write(s_currentVersion);
      base.Serialize(writer);
    }

    /// <summary>
    ///   The <see cref="CoreFunctionalityKey" /> the requirement refers to.
    /// </summary>
    public CoreFunctionalityKey Key
    {
      // If the stored key is of another key type, the cast yields null rather than throwing.
      get { return ResourceKey as CoreFunctionalityKey; }
      set { ResourceKey = value; }
    }

    /// <inheritdoc />
    public override IEnumerable<ValidationResult> ValidateResource(Resource resource)
    {
      // Any resource that reaches this point passes, so the only checks on the resource are its
      // type and its presence.
      return Enumerable.Empty<ValidationResult>();
    }

    /// <inheritdoc />
    protected override String GetWrongResourceTypeErrorMessage(Resource resource)
    {
      if (resource == null)
        throw new ArgumentNullException("resource");

      return String.Format(CultureInfo.CurrentCulture, Properties.Resources.ResourceIsNotACoreFunctionality, resource.Name);
    }

    /// <inheritdoc />
    protected override String GetNoResourceDefinedErrorMessage()
    {
      // ResourceKey must be set here, otherwise reading its Name throws a NullReferenceException.
      return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CoreFunctionalityNotEnabledError, ResourceKey.Name);
    }

    /// <inheritdoc />
    protected override String GetResourceTypeDisplayName()
    {
      return ResourceKey.GetTypeDisplayName(typeof(CoreFunctionalityKey));
    }
  }
}
