using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows;
using DordaVio;
using DordaVio.Calibration;

namespace DordaVio.Toolset.Setups.Channels
{
  /// <summary>
  /// Evaluates a set of <see cref="BitwiseCondition"/> instances combined according to a <see cref="BitwiseCombination"/>.
  /// </summary>
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public sealed class BitwiseEvaluator : MathBitFieldEntryEvaluator
  {
    /// <summary>
    /// Version of the fields this class adds, stored separately from the base class version.
    /// </summary>
    private const int s_currentVersion = 1;

    private static readonly SmartProperty<BitwiseConditionCollection<BitwiseEvaluator>, BitwiseEvaluator> s_conditions
      = CreateProperty<BitwiseConditionCollection<BitwiseEvaluator>, BitwiseEvaluator>(evaluator => evaluator.Conditions,
                                                                                       new PersistedCollectionData<BitwiseEvaluator, BitwiseConditionCollection<BitwiseEvaluator>, BitwiseCondition>(new ConditionValidation()));
    private static readonly SmartProperty<BitwiseCombination, BitwiseEvaluator> s_combination
      = CreateProperty<BitwiseCombination, BitwiseEvaluator>(condition => condition.Combination,
                                                             new EnumData<BitwiseEvaluator, BitwiseCombination>((condition, combination) => condition.OnCombinationChanged(EventArgs.Empty)));

    internal BitwiseEvaluator()
    {
      // The collection is created with a callback so that adding or removing conditions raises
      // InputsChanged on this evaluator.
      s_conditions.SetValue(this, new BitwiseConditionCollection<BitwiseEvaluator>(OnConditionsCollectionChanged));
    }

    /// <summary>
    /// Deserializes the state of this <see cref="BitwiseEvaluator"/> instance from the
    /// supplied <paramref name="reader"/>.
    /// </summary>
    /// <param name="reader">The <see cref="BinaryReader"/> to use for deserialization.</param>
    /// <exception cref="System.ArgumentNullException">If <paramref name="reader"/> is set to <c>null</c>.</exception>
    /// <exception cref="System.IO.IOException">If the serialized data is invalid.</exception>
    protected override void Deserialize(BinaryReader reader)
    {
      if (reader == null)
      {
        throw new ArgumentNullException("reader");
      }
      int version = reader.ReadInt32();

      // Newer data is refused instead of being read with an unknown layout.
      if (version > s_currentVersion)
      {
        throw new IOException(PersistenceVersionTooNew);
      }
      // The read order here (version, base state, combination, conditions) must match the write
      // order in Serialize exactly.
      base.Deserialize(reader);
      s_combination.Read(this, reader);
      s_conditions.Read(this, reader);
    }

    /// <summary>
    /// Serializes the state of this <see cref="BitwiseEvaluator"/> instance to the
    /// supplied <paramref name="writer"/>.
    /// </summary>
    /// <param name="writer">The <see cref="BinaryWriter"/> to use to serialize.</param>
    /// <exception cref="System.ArgumentNullException">If <paramref name="writer"/> is set to <c>null</c>.</exception>
    protected override void Serialize(BinaryWriter writer)
    {
      if (writer == null)
      {
        throw new ArgumentNullException("writer");
      }
      writer.Write(s_currentVersion);
      base.Serialize(writer);
      s_combination.Write(this, writer);
      s_conditions.Write(this, writer);
    }

    /// <summary>
    /// Gets the conditions evaluated by this evaluator.
    /// </summary>
    public BitwiseConditionCollection<BitwiseEvaluator> Conditions
    {
      get
      {
        return s_conditions.GetValue(this);
      }
    }

    private void OnConditionsCollectionChanged(NotifyCollectionChangedEventArgs args)
    {
      OnInputsChanged(args);
    }

    /// <summary>
    /// Gets or sets the value that defines how the individual conditions will be evaluated.
    /// </summary>
    public BitwiseCombination Combination
    {
      get
      {
        return s_combination.GetValue(this);
      }
      set
      {
        // Changes are refused while the parent has locked this element; the collection applies the
        // same rule through IsReadOnly.
        if (LockedByParent)
        {
          throw new NotEditableException();
        }
        s_combination.SetValue(this, value);
      }
    }

    /// <summary>
    /// Occurs when the <see cref="BitwiseEvaluator.Combination"/> property is modified.
    /// </summary>
    public event EventHandler CombinationChanged;

    /// <summary>
    /// Raises the <see cref="E:CombinationChanged"/> event.
    /// </summary>
    /// <param name="e">An <see cref="T:System.EventArgs"/> instance that contains the event data.</param>
    private void OnCombinationChanged(EventArgs e)
    {
      if (CombinationChanged != null)
      {
        CombinationChanged(this, e);
      }
    }

    /// <summary>
    /// Gets the type name of the implementation.
    /// </summary>
    /// <returns>The type name.</returns>
    protected override string GetUriTypeName()
    {
      return "Bitwise";
    }

    /// <summary>
    /// Gets the <see cref="ChannelKey"/> values that serve as inputs to this evaluator.
    /// </summary>
    protected override IEnumerable<ChannelKey> ChannelInputs
    {
      get
      {
        return GetInputsFromConditions(Conditions);
      }
    }

    /// <summary>
    /// Gets the input <see cref="ChannelKey"/> instances for the specified
    /// <paramref name="conditions"/>.
    /// </summary>
    /// <param name="conditions">The conditions to get the inputs for.</param>
    /// <returns>The keys that represent the inputs.</returns>
    private static IEnumerable<ChannelKey> GetInputsFromConditions(IEnumerable<BitwiseCondition> conditions)
    {
      // Inputs are concatenated as they come from each condition, so a channel used by several
      // conditions appears more than once.
      return conditions.SelectMany(condition => condition.GetInputsInternal());
    }

    /// <summary>
    /// Builds an evaluation tree for this <see cref="BitwiseEvaluator"/> instance.
    /// </summary>
    /// <returns>The <see cref="MathNode"/> for the function.</returns>
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
    protected override MathNode BuildEvaluationTree()
    {
      MathNode result = null;
      MathOperator op;

      switch (Combination)
      {
        case BitwiseCombination.And:
          op = MathOperator.BitwiseAnd;
          break;

        case BitwiseCombination.Or:
          op = MathOperator.BitwiseOr;
          break;

        default:
          // The operator is chosen before the loop, so an invalid combination throws even when
          // there are no conditions.
          throw new UnexpectedEnumValueException("Combination", (int)Combination, typeof(BitwiseCombination));
      }
      // Conditions are folded right to left: with conditions A, B, C the tree is C op (B op A). An
      // empty collection returns null, which the minimum count validator is meant to prevent.
      foreach (BitwiseCondition condition in Conditions)
      {
        MathNode node = condition.GetEvaluationTree();

        result = result == null ? node : new BinaryNode(node, result, op);
      }
      return result;
    }

    private sealed class ConditionValidation : ListValidation<BitwiseCondition, BitwiseEvaluator>
    {
      public ConditionValidation()
      {
        // Requires at least one condition so that BuildEvaluationTree has a node to return.
        AddValidator(new Validators.MinimumItemCountValidator<BitwiseCondition, BitwiseEvaluator>(1, ChannelResources.AtLeastOneBitwiseConditionRequired));
        AddChangeHandler = (condition, evaluator) =>
                           {
                             // Only one handler is stored per condition, so adding the same
                             // condition again does not subscribe twice; the evaluator is still
                             // notified.
                             if (!ChangeHandlers.ContainsKey(condition))
                             {
                               EventHandler changeHandler = (sender, args) => evaluator.OnInputsChanged(EventArgs.Empty);

                               condition.InputsChanged += changeHandler;
                               ChangeHandlers.Add(condition, changeHandler);
                             }
                             evaluator.OnInputsChanged(EventArgs.Empty);
                           };
        RemoveChangeHandler = (condition, evaluator) =>
                              {
                                EventHandler changeHandler;

                                // The stored handler is needed to unsubscribe, because a new
                                // lambda would not match the delegate that was attached.
                                if (ChangeHandlers.TryGetValue(condition, out changeHandler))
                                {
                                  condition.InputsChanged -= changeHandler;
                                  ChangeHandlers.Remove(condition);
                                }
                                evaluator.OnInputsChanged(EventArgs.Empty);
                              };
      }
    }
  }
}
