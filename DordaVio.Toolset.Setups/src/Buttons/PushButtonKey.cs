using System;
using System.IO;
using DordaVio.Toolset.Setups.Buttons;

namespace DordaVio.Toolset.Setups.Buttons
{
  /// <summary>
  /// Provides a key into a <see cref="DordaVio.Toolset.Setups.Resource"/>
  /// which defines a <see cref="PushButton"/>.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public sealed class PushButtonKey : ResourceKey
  {
    /// <summary>
    /// Registers the type display name once per type. Requirements use it through
    /// GetTypeDisplayName.
    /// </summary>
    static PushButtonKey()
    {
      RegisterTypeDisplayName(typeof(PushButtonKey),
        ButtonsResources.PushButtonTypeName);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonKey"/> class.
    /// </summary>
    /// <param name="name">Name of the button to which this
    /// key refers.</param>
    public PushButtonKey(String name)
      : base(name)
    {}

    /// <summary>
    /// Initializes a new instance of the <see cref="PushButtonKey"/> class.
    /// </summary>
    /// <param name="reader">The reader that defines the content of the
    /// key.</param>
    public PushButtonKey(BinaryReader reader)
       : base(reader)
    {}

  }
}
