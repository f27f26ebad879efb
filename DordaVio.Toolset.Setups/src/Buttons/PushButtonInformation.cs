/*
 * Answers lookups about one configured push button: which event key each named operation uses, and
 * which channel carries the button. Operations are matched by exact, case-sensitive name, and the
 * first match wins when names repeat. The indexer wraps TryGetEvent and turns a miss into
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Events;

namespace DordaVio.Toolset.Setups.Buttons
{
  /// <summary>
  /// Provides information about a Setup's current configuration of a
  /// <see cref="PushButton"/>.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public sealed class PushButtonInformation
  {

    #region Fields
    private readonly List<PushButtonOperationInformation> m_operations;
    private readonly ChannelKey m_channelKey;
    #endregion // Fields

    #region Constructors

    internal PushButtonInformation(
      IEnumerable<PushButtonOperationInformation> operations, ChannelKey channelKey)
    {
      // ToList copies the sequence once, so later changes to the caller's sequence are not seen
      // here; a null sequence throws at this point.
      m_operations = operations.ToList();
      m_channelKey = channelKey;
    }
    #endregion // Constructors

    #region Methods
    public Boolean TryGetEvent(String operation, out EventKey key)
    {
      Boolean success = false;
      // Success only means an operation with that name exists; its EventKey is returned as stored,
      // even when that key is null.
      PushButtonOperationInformation info = m_operations.FirstOrDefault(
        x => x.Name == operation);
      if (info != null)
      {
        key = info.EventKey;
        success = true;
      }
      else
      {
        key = null;
      }
      return success;
    }
    #endregion

    #region Properties

    public ChannelKey ChannelKey
    {
      get
      {
        return m_channelKey;
      }
    }

    /// <summary>
    /// Uses the same first-match, case-sensitive lookup as TryGetEvent, but returns the whole
    /// record including Mask and Value.
    /// </summary>
    public Boolean TryGetOperation(string operationName, out PushButtonOperationInformation operation)
    {
      operation = m_operations.FirstOrDefault(x => x.Name == operationName);
      return !(operation == null);
    }

    /// <summary>
    /// Gets the <see cref="EventKey"/> for the specified operation name.
    /// </summary>
    /// <value>The <see cref="EventKey"/>.</value>
    public EventKey this[String operation]
    {
      get
      {
        EventKey key;
        if (!TryGetEvent(operation, out key))
        {
          throw new System.Collections.Generic.KeyNotFoundException();
        }
        return key;
      }
    }
    #endregion // Properties
  }
}
