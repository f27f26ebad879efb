using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Runtime;

namespace DordaVio.Toolset.Setups.Channels
{
  /// <summary>
  /// Collection for <see cref="BitwiseCondition"/> instances.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public sealed class BitwiseConditionCollection<TSetupElement> : TypedSetupElementCollection<BitwiseCondition, TSetupElement>
    where TSetupElement : SetupElement
  {
    /// <summary>
    /// The persisted type identifiers are written into saved data, so changing any value makes
    /// existing files unreadable.
    /// </summary>
    private static readonly Guid s_simpleBitwiseConditionType = new Guid("{5D2FEFC3-697A-4282-B621-9A5A4B9F901F}");
    private static readonly Guid s_compundBitwiseConditionType = new Guid("{E2623B5A-0156-43FF-9B23-B584536829FC}");
    private static readonly Guid s_thresholdConditionType = new Guid("{BBAF9E1C-508B-46AD-B16C-989250E252A9}");

    internal BitwiseConditionCollection(Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
      : base(false, onCollectionChanged)
    {
      // intentionally empty
    }

    /// <summary>
    /// Notifies this collection of a new <see cref="BitwiseCondition"/> to add.
    /// </summary>
    /// <param name="type">The <see cref="BitwiseConditionType"/> of the new condition.</param>
    /// <exception cref="NotEditableException">If any changes are made to this <see cref="BitwiseConditionCollection{TSetupElement}"/> when it has been locked by its parent <see cref="SetupElement"/>.</exception>
    public BitwiseCondition Add(BitwiseConditionType type)
    {
      BitwiseCondition result;

      if (IsReadOnly)
      {
        throw new NotEditableException();
      }
      // The display label comes from the enum label converter; if it yields no text the enum
      // member name is used in the undo description instead.
      string text = s_conditionTypeNameConverter.Convert(type, typeof(string), null, CultureInfo.CurrentCulture) as string;
      if (string.IsNullOrEmpty(text))
      {
        text = type.ToString();
      }
      // Creation and insertion happen inside one undo token, so a single undo removes the added
      // condition.
      using (UndoRedoToken token = GetUndoToken(string.Format(CultureInfo.CurrentCulture, ChannelResources.AddBitwiseConditionUndoToken, text)))
      {
        switch (type)
        {
          case BitwiseConditionType.Compound:
            result = new CompoundBitwiseCondition();
            break;

          case BitwiseConditionType.Simple:
            result = new SimpleBitwiseCondition();
            break;

          case BitwiseConditionType.Threshold:
            result = new ThresholdCondition();
            break;

          default:
            // An unknown type throws before anything is added, and the undo token is still
            // disposed by the using block.
            throw new UnexpectedEnumValueException("type", (int)type, typeof(BitwiseConditionType));
        }
        AddItem(result);
      }
      return result;
    }

    /// <summary>
    /// Creates a new <see cref="SetupElement"/> based on the specified persisted
    /// <paramref name="type"/>.
    /// </summary>
    /// <param name="type">The persisted type of the element to create.</param>
    /// <returns>A new <see cref="SetupElement"/> of the desired type.</returns>
    /// <exception cref="IOException">If the specified <paramref name="type"/> is not supported by this collection.</exception>
    protected override BitwiseCondition CreateItem(Guid type)
    {
      BitwiseCondition result;

      // Only the three persisted identifiers are recognized; any other identifier in the stream is
      // treated as invalid data.
      if (type == s_simpleBitwiseConditionType)
      {
        result = new SimpleBitwiseCondition();
      }
      else if (type == s_compundBitwiseConditionType)
      {
        result = new CompoundBitwiseCondition();
      }
      else if (type == s_thresholdConditionType)
      {
        result = new ThresholdCondition();
      }
      else
      {
        throw new IOException(ChannelResources.UnexpectedBitwiseConditionTypeEncountered);
      }
      return result;
    }

    /// <summary>
    /// Gets the unique identifier that represents the type of the model element stored as a
    /// member of this <see cref="SmartCollection{TModel, TParent}"/>.
    /// </summary>
    /// <param name="condition">The test to get the persisted type for.</param>
    /// <returns>The type.</returns>
    /// <exception cref="NotSupportedException">If the supplied <paramref name="condition"/> is not supported by this method.</exception>
    protected override Guid GetPersistenceType(BitwiseCondition condition)
    {
      Guid result;

      // The compound check comes second, so a type deriving from SimpleBitwiseCondition is
      // persisted as simple.
      if (condition is SimpleBitwiseCondition)
      {
        result = s_simpleBitwiseConditionType;
      }
      else if (condition is CompoundBitwiseCondition)
      {
        result = s_compundBitwiseConditionType;
      }
      else if (condition is ThresholdCondition)
      {
        result = s_thresholdConditionType;
      }
      else
      {
        throw new NotSupportedException();
      }
      return result;
    }

    private static readonly EnumLabelConverter s_conditionTypeNameConverter = new EnumLabelConverter
                                                                             {
                                                                               EnumType = typeof(BitwiseConditionType)
                                                                             };
  }
}
