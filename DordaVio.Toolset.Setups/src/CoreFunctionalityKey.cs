using System;
using System.IO;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  ///   Describes a core functionality of a controller.
  /// </summary>
  public sealed class CoreFunctionalityKey : ResourceKey
  {
    /// <summary>
    ///   Initializes type information.
    /// </summary>
    static CoreFunctionalityKey()
    {
      // Both registrations run once per AppDomain, before the first use of the type. The display
      // name registered here is the one the requirement later looks up through GetTypeDisplayName.
      RegisterTypeDisplayName(typeof(CoreFunctionalityKey), Properties.Resources.CoreFunctionalityTypeName);
      // Hiding the key type keeps it out of listings that honour the hidden registration.
      RegisterAsHidden(typeof(CoreFunctionalityKey));
    }

    /// <summary>
    ///   Initializes a new <see cref="CoreFunctionalityKey"/>.
    /// </summary>
    /// <param name="name">The name of the core functionality's resources.</param>
    public CoreFunctionalityKey(String name)
      : base(name)
    {
    }

    /// <summary>
    ///   Initializes a new <see cref="CoreFunctionalityKey"/>.
    /// </summary>
    /// <param name="reader">The reader that can be used to deserialize the key.</param>
    public CoreFunctionalityKey(BinaryReader reader)
      : base(reader)
    {
    }
  }
}
