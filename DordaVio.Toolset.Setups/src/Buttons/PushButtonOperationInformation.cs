using System;
using DordaVio.Toolset.Setups.Events;

namespace DordaVio.Toolset.Setups.Buttons
{
  /// <summary>
  /// Provides configuration information about a single <see cref="PushButton"/> operation.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public class PushButtonOperationInformation
  {
    /// <summary>
    /// All four values are stored as given and cannot change afterwards. PushButtonInformation
    /// finds an operation by exact equality on Name.
    /// </summary>
    public PushButtonOperationInformation(String name, EventKey eventKey, UInt32 mask, UInt32 value)
    {
      Name = name;
      EventKey = eventKey;
      Mask = mask;
      Value = value;
    }

    /// <summary>
    /// Gets the name of the operation as specified in <see cref="PushButton.AvailableOperations"/>.
    /// </summary>
    public String Name { get; private set; }

    /// <summary>
    /// Gets the <see cref="EventKey"/> used for this operation.
    /// </summary>
    public EventKey EventKey { get; private set; }

    /// <summary>
    /// Gets the data mask that the button must match to trigger this operation.
    /// </summary>
    public UInt32 Mask { get; private set;}

    /// <summary>
    /// Gets the data value that the button must match to trigger this operation.
    /// </summary>
    public UInt32 Value { get; private set; }
  }
}
