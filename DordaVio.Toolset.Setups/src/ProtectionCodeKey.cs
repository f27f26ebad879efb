namespace DordaVio.Toolset.Setups {
  using System;
  using System.IO;

  /// <summary>
  /// Represents the key for a protection code.
  /// </summary>
  /// <remarks>
  /// <para>
  /// A protection code is a sequence of bytes which is written to <see cref="SystemConfiguration">system
  /// configuration</see> to mark this setup as for exclusive use at a given location.
  /// </para>
  /// </remarks>
  public sealed class ProtectionCodeKey : ResourceKey {
    /// <summary>
    /// Initializes the class.
    /// </summary>
    static ProtectionCodeKey() {
      // Registration happens once per type in the static constructor, before any key instance
      // exists, so display-name lookups for this key type always find an entry.
      RegisterTypeDisplayName(typeof(ProtectionCodeKey), DordaVio.Toolset.Setups.Properties.Resources.ProtectionCodeKeyTypeName);
      // Marking the type as hidden keeps protection code keys out of any listing that honours that
      // registration.
      RegisterAsHidden(typeof(ProtectionCodeKey));
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="ProtectionCodeKey"/> class.
    /// </summary>
    /// <param name="name">The name of the protection code key to create.</param>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="name"/> is an empty string.</exception>
    public ProtectionCodeKey(string name)
      : base(name) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ProtectionCodeKey"/> class from a data reader.
    /// </summary>
    /// <param name="reader">A <see cref="System.IO.BinaryReader"/> object that reads from a stream and contains this object's data.</param>
    public ProtectionCodeKey(BinaryReader reader)
      : base(reader) {
    }
  }
}
