using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Evaluates a binary, Boolean result by comparing an analog value to values representing a lower and/or high threshold.
    /// </summary>
    /// <remarks>
    /// The calculation is the same as used by Dbc files. A bitfield is used to indicate which thresholds are applied (upper, lower, or both).
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class ThresholdEvaluator : MathBitFieldEntryEvaluator
    {
        private const int s_currentVersion = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThresholdEvaluator"/> class.
        /// </summary>
        internal ThresholdEvaluator()
        {
            // New instances use both thresholds, as double values with no quantity yet. The
            // quantity is taken from the channel once a channel resolves.
            s_thresholdsInUse.SetValue(this, ThresholdUsage.Both);
            s_lowerThreshold.SetValue(this, new Value(DataType.F64));
            s_upperThreshold.SetValue(this, new Value(DataType.F64));
            // A hidden requirement whose key follows Channel. Its errors are linked onto the
            // Channel property in the static constructor.
            s_requirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
        }

        /// <summary>
        /// Each implementation should call Read first on the parent implementation, and then read any
        /// data specific to this class from the stream.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="reader"/> is null.</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version is read before anything else, including the base data, because Serialize
            // writes it first. Data written by a newer version is rejected rather than read with a
            // layout this code does not know.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(SetupElement.PersistenceVersionTooNew);
            }

            // The fields must be read in exactly the order Serialize writes them, because the
            // stream carries no field markers. Reordering either method without the other corrupts
            // every field that follows.
            base.Deserialize(reader);
            s_channel.Read(this, reader);
            s_lowerThreshold.Read(this, reader);
            s_lowerThresholdComparison.Read(this, reader);
            s_thresholdsInUse.Read(this, reader);
            s_upperThreshold.Read(this, reader);
            s_upperThresholdComparison.Read(this, reader);
            // Reading bypasses the property setters, so the requirement key and the channel
            // quantity hook have to be restored by hand here.
            UpdateRequirement();
            UpdateQuantities(s_channel.GetValue(this));
        }

        /// <summary>
        /// Each implementation should call Write first on the parent implementation, and then write any
        /// data specific to this class from the stream.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="writer"/> is null.</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version is written ahead of the base data so that Deserialize can check it
            // before reading anything else.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_channel.Write(this, writer);
            s_lowerThreshold.Write(this, writer);
            s_lowerThresholdComparison.Write(this, writer);
            s_thresholdsInUse.Write(this, writer);
            s_upperThreshold.Write(this, writer);
            s_upperThresholdComparison.Write(this, writer);
        }

        private static readonly SmartProperty<ChannelKey, ThresholdEvaluator> s_channel =
            CreateProperty<ChannelKey, ThresholdEvaluator>(
            condition => condition.Channel,
            new ResourceKeyData<ThresholdEvaluator, ChannelKey>((condition, key) => condition.OnChannelChanged(EventArgs.Empty)));

        /// <summary>
        /// Gets or sets the channel this condition will be evaluated against.
        /// </summary>
        /// <exception cref="NotEditableException">
        /// <para><see cref="SetupElement.LockedByParent"/> is true.</para>
        /// </exception>
        public ChannelKey Channel
        {
            get
            {
                return s_channel.GetValue(this);
            }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                // avoiding infinite recursion
                if (ResourceKeyComparer<ChannelKey>.Default.Equals(s_channel.GetValue(this), value))
                {
                    return;
                }

                // The key change and the quantity change share one undo token, so they are undone
                // together.
                using (GetUndoToken(ChannelResources.SetChannelUndoToken))
                {
                    s_channel.SetValue(this, value);
                    UpdateQuantities(value);
                }
            }
        }

        /// <summary>
        /// Occurs if the value of the <see cref="Channel"/> property has changed.
        /// </summary>
        public event EventHandler ChannelChanged;

        private void OnChannelChanged(EventArgs e)
        {
            var handler = ChannelChanged;
            if (handler != null)
            {
                handler(this, e);
            }

            // Keeps the requirement key in step with the new channel before the inputs change is
            // announced.
            UpdateRequirement();
            OnInputsChanged(EventArgs.Empty);
        }

        private void UpdateRequirement()
        {
            s_requirement.GetValue(this).Key = Channel;
        }

        /// <summary>
        /// Always drops the previous channel's subscription first, so that a null, unresolved or
        /// new key never leaves a stale handler attached. Nothing is hooked before initialization.
        /// </summary>
        private void UpdateQuantities(ChannelKey key)
        {
            UnHookChannel();
            if (!HasBeenInitialized || (key == null))
            {
                return;
            }

            // A key may name a resource that is not a Channel. In that case the thresholds keep
            // their current quantity.
            m_channel = Setup.ResolveResource(key) as Channel;
            if (m_channel == null)
            {
                return;
            }

            m_channel.QuantityChanged += m_channel_QuantityChanged;
            SetThresholdQuantities(m_channel.Quantity);
        }

        private void UnHookChannel()
        {
            if (m_channel == null)
            {
                return;
            }

            m_channel.QuantityChanged -= m_channel_QuantityChanged;
            m_channel = null;
        }

        private Channel m_channel;

        void m_channel_QuantityChanged(object sender, EventArgs e)
        {
            SetThresholdQuantities(m_channel.Quantity);
        }

        private void SetThresholdQuantities(Quantity quantity)
        {
            // saving old values would overwrite any current undo/redo state.
            if (!HasBeenInitialized || Setup.IsPerformingUndoOrRedo)
            {
                return;
            }

            var oldLow = s_lowerThreshold.GetValue(this);
            // Only the quantity changes. Each threshold keeps its own data type.
            s_lowerThreshold.SetValue(this, Value.ChangeQuantityAndDataType(oldLow, quantity, oldLow.DataType));
            var oldHigh = s_upperThreshold.GetValue(this);
            s_upperThreshold.SetValue(this, Value.ChangeQuantityAndDataType(oldHigh, quantity, oldHigh.DataType));
        }

        private static readonly SmartProperty<ThresholdUsage, ThresholdEvaluator> s_thresholdsInUse = CreateProperty<ThresholdUsage, ThresholdEvaluator>(
            condition => condition.ThresholdsInUse,
            new EnumData<ThresholdEvaluator, ThresholdUsage>((condition, test) => condition.OnThresholdsInUseChanged(EventArgs.Empty))
        );

        /// <summary>
        /// Gets a value indicating whether a result of true means upper or lower threshold has been crossed.
        /// </summary>
        /// <exception cref="NotEditableException">
        /// <para><see cref="SetupElement.LockedByParent"/> is true.</para>
        /// </exception>
        public ThresholdUsage ThresholdsInUse
        {
            get
            {
                return s_thresholdsInUse.GetValue(this);
            }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_thresholdsInUse.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when the value of the <see cref="ThresholdsInUse"/> property changes.
        /// </summary>
        public event EventHandler ThresholdsInUseChanged;

        private void OnThresholdsInUseChanged(EventArgs e)
        {
            var handler = ThresholdsInUseChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private static readonly SmartProperty<ThresholdComparisonType, ThresholdEvaluator> s_upperThresholdComparison = CreateProperty<ThresholdComparisonType, ThresholdEvaluator>(
            condition => condition.UpperThresholdComparison,
            new EnumData<ThresholdEvaluator, ThresholdComparisonType>((condition, combination) => condition.OnUpperThresholdComparisonChanged(EventArgs.Empty))
        );

        /// <summary>
        /// Gets or sets the comparison to be applied when comparing the channel value to the upper threshold.
        /// </summary>
        /// <exception cref="NotEditableException">
        /// <para><see cref="SetupElement.LockedByParent"/> is true.</para>
        /// </exception>
        public ThresholdComparisonType UpperThresholdComparison
        {
            get
            {
                return s_upperThresholdComparison.GetValue(this);
            }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_upperThresholdComparison.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when the value of the <see cref="UpperThresholdComparison"/> property has changed.
        /// </summary>
        public event EventHandler UpperThresholdComparisonChanged;

        private void OnUpperThresholdComparisonChanged(EventArgs e)
        {
            var handler = UpperThresholdComparisonChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private static readonly SmartProperty<ThresholdComparisonType, ThresholdEvaluator> s_lowerThresholdComparison = CreateProperty<ThresholdComparisonType, ThresholdEvaluator>(
            condition => condition.LowerThresholdComparison,
            new EnumData<ThresholdEvaluator, ThresholdComparisonType>((condition, test) => condition.OnLowerThresholdComparisonChanged(EventArgs.Empty))
        );


        /// <summary>
        /// Gets or sets the comparison to be applied when comparing the channel value to the lower threshold.
        /// </summary>
        /// <exception cref="NotEditableException">
        /// <para><see cref="SetupElement.LockedByParent"/> is true.</para>
        /// </exception>
        public ThresholdComparisonType LowerThresholdComparison
        {
            get
            {
                return s_lowerThresholdComparison.GetValue(this);
            }

            set
            {
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_lowerThresholdComparison.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs when the value of the <see cref="LowerThresholdComparison"/> property has changed.
        /// </summary>
        public event EventHandler LowerThresholdComparisonChanged;

        private void OnLowerThresholdComparisonChanged(EventArgs e)
        {
            var handler = LowerThresholdComparisonChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// The thresholds have no setters. Callers change the returned Value objects instead of
        /// replacing them.
        /// </summary>
        private static readonly SmartProperty<Value, ThresholdEvaluator> s_upperThreshold = CreateProperty<Value, ThresholdEvaluator>(
            condition => condition.UpperThreshold, new SetupElementData<ThresholdEvaluator, Value>()
        );

        /// <summary>
        /// Gets the upper threshold value for comparison with Channel value.
        /// </summary>
        public Value UpperThreshold
        {
            get
            {
                return s_upperThreshold.GetValue(this);
            }
        }

        private static readonly SmartProperty<Value, ThresholdEvaluator> s_lowerThreshold = CreateProperty<Value, ThresholdEvaluator>(
           condition => condition.LowerThreshold, new SetupElementData<ThresholdEvaluator, Value>()
       );

        /// <summary>
        /// Gets the lower threshold value for comparison with Channel value.
        /// </summary>
        public Value LowerThreshold
        {
            get
            {
                return s_lowerThreshold.GetValue(this);
            }
        }

        /// <summary>
        /// Returns a string representation of the type of object this node represents.
        /// </summary>
        /// <returns>The type name string.</returns>
        protected override string GetUriTypeName()
        {
            return "Threshold";
        }

        /// <summary>
        /// Gets an enumerator of the most recently used resource key for each type of
        /// resource this class can reference.
        /// </summary>
        protected override IEnumerable<ChannelKey> ChannelInputs
        {
            get
            {
                // An unset channel contributes no inputs, so the sequence is empty.
                if (Channel != null)
                {
                    yield return Channel;
                }
            }
        }

        /// <summary>
        /// Constructs the root of the math tree.
        /// </summary>
        /// <returns>The root of the math tree.</returns>
        /// <remarks>
        /// The caller is responsible for disposing of the returned object.
        /// </remarks>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
        protected override Calibration.MathNode BuildEvaluationTree()
        {
            var channel = Channel;
            // The tree needs the channel's data type, so a key that does not resolve to a Channel
            // cannot be turned into a tree.
            if (!(Setup.ResolveResource(channel) is Channel channelObject))
            {
                throw new NotSupportedException();
            }

            var channelNode = new Calibration.ChannelNode
            {
                Name = channel.Name,
                DataType = channelObject.DataType.AsTypeCode()
            };

            // Each single-threshold node has three children: the comparison, 1 and 0. It yields 1
            // when the channel value passes that comparison and 0 otherwise. The Both case below
            // nests these nodes in the same three-child form.
            var lowerTrue = new Calibration.NaryNode(Calibration.MathOperator.If, 3);
            lowerTrue.MathNodeList.Add(BuildComparison(channelNode, LowerThreshold, LowerThresholdComparison));
            lowerTrue.MathNodeList.Add(new Calibration.ConstNode(1));
            lowerTrue.MathNodeList.Add(new Calibration.ConstNode(0));

            var upperTrue = new Calibration.NaryNode(Calibration.MathOperator.If, 3);
            upperTrue.MathNodeList.Add(BuildComparison(channelNode, UpperThreshold, UpperThresholdComparison));
            upperTrue.MathNodeList.Add(new Calibration.ConstNode(1));
            upperTrue.MathNodeList.Add(new Calibration.ConstNode(0));

            // In the Both case, the comparison directions decide how the two thresholds combine.
            // Two "less" comparisons collapse to the lower test, and two "greater" comparisons
            // collapse to the upper test. In either of those cases one threshold is ignored, which
            // OnValidate reports as a warning.
            switch (ThresholdsInUse)
            {
                case ThresholdUsage.Both:
                    // The condition of this node is always the upper comparison. Only the values
                    // for its true and false branches differ between the mixed-direction cases.
                    var both = new Calibration.NaryNode(Calibration.MathOperator.If, 3);
                    both.MathNodeList.Add(BuildComparison(channelNode, UpperThreshold, UpperThresholdComparison));
                    if (IsLessComparison(LowerThresholdComparison))
                    {
                        if (IsLessComparison(UpperThresholdComparison))
                        {
                            return lowerTrue;
                        }

                        // Lower is "less" and upper is "greater", so the result is true outside
                        // the band. For example, with lower < 10 and upper > 20, a value of 25
                        // gives 1 from the upper branch, 5 gives 1 through lowerTrue, and 15 gives
                        // 0.
                        both.MathNodeList.Add(new Calibration.ConstNode(1));
                        both.MathNodeList.Add(lowerTrue);
                        return both;
                    }

                    if (IsLessComparison(UpperThresholdComparison))
                    {
                        // Lower is "greater" and upper is "less", so the result is true inside the
                        // band. For example, with lower > 10 and upper < 20, a value of 15 passes
                        // both tests and gives 1. A value of 25 fails the upper test and gives 0,
                        // and 5 passes the upper test but fails the lower one, also giving 0.
                        both.MathNodeList.Add(lowerTrue);
                        both.MathNodeList.Add(new Calibration.ConstNode(0));
                        return both;
                    }

                    return upperTrue;
                case ThresholdUsage.Lower:
                    return lowerTrue;
                case ThresholdUsage.Upper:
                    return upperTrue;
                default:
                    throw new UnexpectedEnumValueException(nameof(ThresholdsInUse), (int)ThresholdsInUse, typeof(ThresholdUsage));
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
        private static Calibration.MathNode BuildComparison(Calibration.ChannelNode channel, Value threshold, ThresholdComparisonType comparison)
        {
            // The threshold is converted by its quantity and unit before it is stored as a
            // constant, so that it is compared on the same scale as the channel node.
            var thresholdValue = UnitsDatabase.Instance.Convert(threshold.Contents, threshold.Quantity, threshold.Unit);
            Calibration.MathOperator compOperator;
            switch (comparison)
            {
                case ThresholdComparisonType.GreaterThan:
                    compOperator = Calibration.MathOperator.GreaterThan;
                    break;
                case ThresholdComparisonType.GreaterThanOrEqual:
                    compOperator = Calibration.MathOperator.GreaterThanOrEqual;
                    break;
                case ThresholdComparisonType.LessThan:
                    compOperator = Calibration.MathOperator.LessThan;
                    break;
                case ThresholdComparisonType.LessThanOrEqual:
                    compOperator = Calibration.MathOperator.LessThanOrEqual;
                    break;
                default:
                    throw new UnexpectedEnumValueException(nameof(comparison), (int)comparison, typeof(ThresholdComparisonType));
            }

            return new Calibration.BinaryNode(channel, new Calibration.ConstNode(thresholdValue), compOperator);
        }

        /// <summary>
        /// Sorts each comparison into a "less" or "greater" direction. The Both tree and the Both
        /// validation rely on this split, and any new comparison type must be added here or it will
        /// throw.
        /// </summary>
        private static bool IsLessComparison(ThresholdComparisonType comparison)
        {
            switch (comparison)
            {
                case ThresholdComparisonType.GreaterThan:
                case ThresholdComparisonType.GreaterThanOrEqual:
                    return false;
                case ThresholdComparisonType.LessThan:
                case ThresholdComparisonType.LessThanOrEqual:
                    return true;
                default:
                    throw new UnexpectedEnumValueException(nameof(comparison), (int)comparison, typeof(ThresholdComparisonType));
            }
        }

        /// <summary>
        /// Raises the <see cref="SetupElement.Initialized"/>.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Subscription starts only after initialization, which matches UpdateQuantities doing
            // nothing before then.
            Setup.ResourcesChanged += Setup_ResourcesChanged;
        }

        void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
        {
            if (!e.ContainsType<ChannelKey>())
            {
                return;
            }

            var key = Channel;
            if (key == null)
            {
                return;
            }

            var changed = false;
            // Removal is handled before addition, so a key that is both removed and added in one
            // change ends up hooked to the new resource.
            if (e.Removed.Contains(key))
            {
                UnHookChannel();
                changed = true;
            }

            if (e.Added.Contains(key))
            {
                UpdateQuantities(key);
                changed = true;
            }

            if (changed)
            {
                // Adds this element to the event arguments only when its channel hook actually
                // changed.
                e.Add(this);
            }
        }

        /// <summary>
        /// Raises the <see cref="SetupElement.UsageChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> object associated with the event.</param>
        protected override void OnUsageChanged(EventArgs e)
        {
            base.OnUsageChanged(e);
            // Only elements in use stay subscribed to their channel's quantity changes.
            if (InUse)
            {
                UpdateQuantities(s_channel.GetValue(this));
            }
            else
            {
                UnHookChannel();
            }
        }

        /// <summary>
        /// Raises the <see cref="SetupElement.Validate"/> event.
        /// </summary>
        protected override void OnValidate()
        {
            // These errors are cleared before revalidating, so that a condition which no longer
            // holds stops being reported.
            ClearErrorsForProperty(s_upperThreshold);
            ClearErrorsForProperty(s_thresholdsInUse);
            base.OnValidate();

            switch (ThresholdsInUse)
            {
                case ThresholdUsage.Both:
                    var upper = UpperThreshold;
                    var lower = LowerThreshold;
                    // Both limits are converted before comparing, so that limits stored in
                    // different units are compared on the same scale.
                    var upperThreshold = UnitsDatabase.Instance.Convert(upper.Contents, upper.Quantity, upper.Unit);
                    var lowerThreshold = UnitsDatabase.Instance.Convert(lower.Contents, lower.Quantity, lower.Unit);
                    // An upper limit below the lower limit is an error. Equal limits are not
                    // reported.
                    if (upperThreshold < lowerThreshold)
                    {
                        AddErrorForProperty(s_upperThreshold, new ValidationResult(this, ChannelResources.LowerThresholdGreaterThanUpperThreshold, ValidationSeverity.Error));
                    }

                    // If both comparisons point the same way, one threshold has no effect on the
                    // tree. This is only a warning, on ThresholdsInUse.
                    if (IsLessComparison(UpperThresholdComparison) == IsLessComparison(LowerThresholdComparison))
                    {
                        AddErrorForProperty(s_thresholdsInUse, new ValidationResult(this, ChannelResources.DoNotRequireBothThresholds, ValidationSeverity.Warning));
                    }

                    break;
                case ThresholdUsage.Upper:
                case ThresholdUsage.Lower:
                    break;
                default:
                    throw new UnexpectedEnumValueException(nameof(ThresholdsInUse), (int)s_thresholdsInUse.GetValue(this), typeof(ThresholdUsage));
            }
        }

        private static readonly SmartProperty<ChannelRequirement, ThresholdEvaluator> s_requirement = CreateHiddenProperty<ChannelRequirement, ThresholdEvaluator>(
            new SmartPropertyData<ThresholdEvaluator, ChannelRequirement>());

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static ThresholdEvaluator()
        {
            // Requirement errors, such as a missing channel, are shown against the Channel
            // property.
            s_channel.LinkErrorsFrom(s_requirement);
        }
    }
}
