/*
 * Combines a list of bitwise sub-conditions into one condition with AND or OR, persists both, and
 * passes change notifications upward. The static constructor registers two smart properties: the
 * combination, whose change callback raises CombinationChanged, and the persisted condition list,
 * whose ConditionValidation subscribes the parent to each child's InputsChanged.
 * BuildEvaluationTree folds the children's trees into a chain of BinaryNode objects. Inputs
 * concatenates each child's inputs. Serialize and Deserialize handle, in this order, a version
 * number, the base data, the combination and then the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Permissions;
using System.Threading;
using DordaVio;
using DordaVio.Calibration;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents a combination of multiple Boolean <see cref="BitwiseCondition"/> objects that are combined with a
    /// specified operation.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class CompoundBitwiseCondition : BitwiseCondition
    {
        /// <summary>
        /// Written first by Serialize; Deserialize throws IOException for any stream whose version
        /// is higher than this.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// Backing delegate for CombinationChanged, replaced as a whole by the compare-exchange
        /// loops in the event accessors.
        /// </summary>
        private EventHandler m_combinationChanged;

        private static readonly SmartProperty<BitwiseCombination, CompoundBitwiseCondition> s_combination;

        /// <summary>
        /// Holds the child list; the static constructor attaches ConditionValidation, which wires
        /// each added child's InputsChanged to this parent.
        /// </summary>
        private static readonly SmartProperty<BitwiseConditionCollection<CompoundBitwiseCondition>,
            CompoundBitwiseCondition> s_conditions;

        internal CompoundBitwiseCondition()
        {
            // Passing OnConditionsCollectionChanged here means every change to the list is
            // reported as an InputsChanged on this condition.
            s_conditions.SetValue(this, new BitwiseConditionCollection<CompoundBitwiseCondition>(OnConditionsCollectionChanged));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            // The reads must match the order Serialize writes: base data, then combination, then
            // the condition list.
            base.Deserialize(reader);
            s_combination.Read(this, reader);
            s_conditions.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version goes ahead of the base data so Deserialize can reject a newer format
            // before reading anything else.
            writer.Write(s_currentVersion);

            base.Serialize(writer);
            s_combination.Write(this, writer);
            s_conditions.Write(this, writer);
        }

        /// <summary>Gets the <see cref="BitwiseCondition"/> objects comprising that are to be combined.</summary>
        public BitwiseConditionCollection<CompoundBitwiseCondition> Conditions
        {
            get { return s_conditions.GetValue(this); }
        }

        private void OnConditionsCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            OnInputsChanged(args);
        }

        /// <summary>Gets the boolean operation used to combine the sub-conditions comprising this object.</summary>
        public BitwiseCombination Combination
        {
            get { return s_combination.GetValue(this); }
            set
            {
                // A condition locked by its parent rejects edits with NotEditableException, and
                // the stored value stays as it was.
                if (LockedByParent)
                    throw new NotEditableException();
                // The EnumData callback registered in the static constructor raises
                // CombinationChanged when the value changes here.
                s_combination.SetValue(this, value);
            }
        }

        /// <summary>Occurs after <see cref="Combination"/> has changed.</summary>
        public event EventHandler CombinationChanged
        {
            add
            {
                // thread-safe version of: m_combinationChanged += value;
                EventHandler origHandler = m_combinationChanged;
                EventHandler curHandler;
                do
                {
                    curHandler = origHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Combine(curHandler, value);
                    // The exchange succeeds only if no other thread has replaced the delegate
                    // since it was read; otherwise the loop retries with the value it found.
                    origHandler = Interlocked.CompareExchange(ref m_combinationChanged, newHandler, curHandler);
                } while (origHandler != curHandler);
            }
            remove
            {
                // thread-safe version of: m_combinationChanged -= value;
                EventHandler origHandler = m_combinationChanged;
                EventHandler curHandler;
                do
                {
                    curHandler = origHandler;
                    var newHandler = (EventHandler)Delegate.Remove(curHandler, value);
                    origHandler = Interlocked.CompareExchange(ref m_combinationChanged, newHandler, curHandler);
                } while (origHandler != curHandler);
            }
        }

        private void OnCombinationChanged(EventArgs e)
        {
            // With no subscribers, nothing is raised.
            if (m_combinationChanged != null)
                m_combinationChanged(this, e);
        }

        /// <summary>
        /// Flattens the inputs of every child in list order, and keeps duplicates when two children
        /// share a channel.
        /// </summary>
        protected override IEnumerable<ChannelKey> Inputs =>
            from condition in Conditions
            from ch in condition.GetInputsInternal()
            select ch;

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Caller to dispose of returned object")]
        protected override MathNode BuildEvaluationTree()
        {
            // Stays null when Conditions is empty, so an empty compound returns a null tree.
            MathNode evaluator = null;

            // Any combination other than And or Or throws before any child tree is built.
            var op = Combination switch
            {
                BitwiseCombination.And => MathOperator.BitwiseAnd,
                BitwiseCombination.Or => MathOperator.BitwiseOr,
                _ => throw new UnexpectedEnumValueException(nameof(Combination), (int)Combination, typeof(BitwiseCombination))
            };

            foreach (BitwiseCondition condition in Conditions)
            {
                MathNode next = condition.GetEvaluationTree();
                // Each new child becomes the left operand and the accumulated tree becomes the
                // right. For children A, B, C with And, the result is BinaryNode(C, BinaryNode(B,
                // A, And), And). A single child is returned as is.
                evaluator = evaluator == null ? next : new BinaryNode(next, evaluator, op);
            }
            return evaluator;
        }

        static CompoundBitwiseCondition()
        {
            ParameterExpression condition = Expression.Parameter(typeof(CompoundBitwiseCondition), "condition");
            // Builds the lambda condition => condition.Combination from the getter found by
            // reflection, so CreateProperty gets an expression that identifies this property.
            var combinationExpression = Expression.Lambda<Func<CompoundBitwiseCondition, BitwiseCombination>>(
                Expression.Property(condition, typeof(CompoundBitwiseCondition).GetMethod("get_Combination",
                Type.EmptyTypes)), condition);

            // The callback raises CombinationChanged on the instance whose combination changed.
            s_combination = CreateProperty(combinationExpression, new EnumData<CompoundBitwiseCondition, BitwiseCombination>(
                (condition, combination) => condition.OnCombinationChanged(EventArgs.Empty)));

            ParameterExpression evaluator = Expression.Parameter(typeof(CompoundBitwiseCondition), "evaluator");
            var conditionsExpression = Expression.Lambda<Func<CompoundBitwiseCondition,
                BitwiseConditionCollection<CompoundBitwiseCondition>>>(
                    Expression.Property(evaluator, typeof(
                    CompoundBitwiseCondition).GetMethod("get_Conditions", Type.EmptyTypes)), evaluator);

            // The list is persisted through PersistedCollectionData, and ConditionValidation
            // handles adds and removes.
            s_conditions = CreateProperty(conditionsExpression, new PersistedCollectionData<CompoundBitwiseCondition,
                BitwiseConditionCollection<CompoundBitwiseCondition>, BitwiseCondition>(new ConditionValidation()));
        }

        private sealed class ConditionValidation : ListValidation<BitwiseCondition, CompoundBitwiseCondition>
        {
             public ConditionValidation()
            {
                AddChangeHandler = (subCondition, condition) =>
                {
                    // Handlers are keyed by the parent, so every child added to a parent shares
                    // the same handler.
                    EventHandler changedHandler;
                    // If the parent already has a handler, it is reused, so a later remove can
                    // pass the same delegate instance to -=.
                    if (!ChangeHandlers.TryGetValue(condition, out changedHandler))
                    {
                        changedHandler = (sender, args) => condition.OnInputsChanged(EventArgs.Empty);
                        ChangeHandlers.Add(condition, changedHandler);
                    }
                    // Adding the same child twice subscribes it twice.
                    subCondition.InputsChanged += changedHandler;
                    // The parent reports an input change immediately, because adding a child
                    // changes its Inputs.
                    condition.OnInputsChanged(EventArgs.Empty);
                };

                RemoveChangeHandler = (subCondition, condition) =>
                {
                    EventHandler removeHandler;
                    // The parent's shared handler is dropped once no other child remains.
                    if (ChangeHandlers.TryGetValue(condition, out removeHandler))
                    {
                        // Unsubscribing works because the handler is the same instance that was
                        // stored for this parent when the child was added.
                        subCondition.InputsChanged -= removeHandler;
                        // If the parent holds no child other than the one being removed, its entry
                        // is dropped, and the next add creates a new handler.
                        if (!condition.Conditions.Any(c => c != subCondition))
                            ChangeHandlers.Remove(condition);
                    }
                    // Raised even when no handler was found for the parent.
                    condition.OnInputsChanged(EventArgs.Empty);
                };
            }
        }
    }
}
