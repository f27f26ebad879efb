#define CODE_ANALYSIS

using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq.Expressions;

using DordaVio;
using DordaVio.Dbc;
using DordaVio.Toolset;
using DordaVio.Toolset.Setups;
using DordaVio.Calibration;

namespace DordaVio.Toolset.Setups.Channels
{
	/// <summary>
	/// A condition that is true when a named channel exceeds a threshold.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core",false)]
	public sealed class ThresholdCondition : BitwiseCondition
	{
		private const int s_currentVersion = 1;

		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static ThresholdCondition()
		{
			// Each lambda gets its own parameter expression, built the same way for all three
			// properties.
			ParameterExpression parameter = Expression.Parameter(typeof(ThresholdCondition),"condition");

			Expression<Func<ThresholdCondition, ChannelKey>> getChannel =
				Expression.Lambda<Func<ThresholdCondition, ChannelKey>>(
					Expression.Property(parameter, typeof(ThresholdCondition).GetMethod("get_Channel")),
					parameter
				);

			s_channel = SetupElement.CreateProperty(getChannel, new ResourceKeyData<ThresholdCondition, ChannelKey>(
				(condition, key) => condition.OnChannelChanged(EventArgs.Empty)
			));

			parameter = Expression.Parameter(typeof(ThresholdCondition),"condition");

			Expression<Func<ThresholdCondition, Value>> getThreshold =
				Expression.Lambda<Func<ThresholdCondition, Value>>(
					Expression.Property(parameter, typeof(ThresholdCondition).GetMethod("get_Threshold")),
					parameter
				);

			s_threshold = SetupElement.CreateProperty(getThreshold, new SetupElementData<ThresholdCondition, Value>(
				(condition, value) => condition.OnThresholdChanged(EventArgs.Empty)
			));

			parameter = Expression.Parameter(typeof(ThresholdCondition), "condition");

			Expression<Func<ThresholdCondition, ComparisonOperand>> getOperand =
				Expression.Lambda<Func<ThresholdCondition, ComparisonOperand>>(
					Expression.Property(parameter, typeof(ThresholdCondition).GetMethod("get_Operand")),
					parameter
				);

			s_operand = SetupElement.CreateProperty(getOperand, new EnumData<ThresholdCondition, ComparisonOperand>(
				(condition, test) => condition.OnOperandChanged(EventArgs.Empty)
			));

			// Hidden property set once instead of always creating a new object
			s_requirement = SetupElement.CreateHiddenProperty(new SmartPropertyData<ThresholdCondition, ChannelRequirement>());

			// Propogate errors on requirement to channel property
			s_channel.LinkErrorsFrom(s_requirement);
		}

		internal ThresholdCondition()
		{
			// Each instance gets one requirement object. UpdateChannelRequirements later changes
			// only its Key and never replaces it.
			s_requirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
			// The default threshold is a Float32 value of raw quantity.
			s_threshold.SetValue(this, new Value(DordaVio.Toolset.DataType.F32, DordaVio.Quantity.Raw));
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected sealed override void Deserialize(BinaryReader reader)
		{
			/* First implementation: version 1. */

			int version = reader.ReadInt32();

			// Files written by a newer format are refused before any field is read, so no partial
			// state is loaded. Versions up to s_currentVersion are accepted.
			if (version > s_currentVersion)
			{
				throw new IOException(SetupElement.PersistenceVersionTooNew);
			}

			base.Deserialize(reader);

			// Fields must be read in exactly the order Serialize writes them: base, channel,
			// threshold, operand.
			s_channel.Read(this, reader);
			s_threshold.Read(this, reader);
			s_operand.Read(this, reader);

			// Copies the channel just read into the requirement's key, so validation checks the
			// loaded channel.
			UpdateChannelRequirements();
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected sealed override void Serialize(BinaryWriter writer)
		{
			// The version comes first so Deserialize can reject a newer format before reading
			// anything else.
			writer.Write(s_currentVersion);

			base.Serialize(writer);

			// Keep this order in step with Deserialize. Any new field goes after operand and needs
			// a higher s_currentVersion.
			s_channel.Write(this, writer);
			s_threshold.Write(this, writer);
			s_operand.Write(this, writer);
		}

		#region Channel
		/// <summary>
		/// Gets or sets the channel to test.
		/// </summary>
		/// <value>A key to the channel to test. The default returns a channel key with an empty name.</value>
		/// <exception cref="NotEditableException">Setting this property when this object is locked.</exception>
		/// <seealso cref="ChannelKey"/>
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

				s_channel.SetValue(this, value);
			}
		}

		/// <summary>
		/// Occurs when the channel key changes.
		/// </summary>
		public event EventHandler ChannelChanged;

		private void OnChannelChanged(EventArgs e)
		{
			if (ChannelChanged != null)
			{
				ChannelChanged(this, e);
			}

			// The requirement is updated first, so listeners of the input change see a requirement
			// that matches the new channel.
			UpdateChannelRequirements();
			OnInputsChanged(EventArgs.Empty);
		}

		private void UpdateChannelRequirements()
		{
			ChannelKey key = Channel;

			s_requirement.GetValue(this).Key = key;
		}
		#endregion

		#region Threshold
		/// <summary>
		/// Gets or sets the threshold for the test to determine truth.
		/// </summary>
		/// <value>A value of the same units as the <see cref="Channel"/>. The default is 0.</value>
		/// <seealso cref="DordaVio.Units"/>
		/// <exception cref="NotEditableException">Setting this property when this object is locked.</exception>
		public Value Threshold
		{
			get
			{
				return s_threshold.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				// Assigning the same instance again does nothing, so no ThresholdChanged event is
				// raised.
				if (!object.ReferenceEquals(s_threshold.GetValue(this), value))
				{
					s_threshold.SetValue(this, value);
				}
			}
		}

		/// <summary>
		/// Occurs when the threshold value changes.
		/// </summary>
		public event EventHandler ThresholdChanged;

		private void OnThresholdChanged(EventArgs e)
		{
			if (ThresholdChanged != null)
			{
				ThresholdChanged(this, e);
			}
		}
		#endregion

		#region Operand
		/// <summary>
		/// Gets or sets the comparison operand.
		/// </summary>
		/// <value>A comparison operand from <see cref="ComparisonOperand"/>. The default is <see cref="DordaVio.Toolset.Setups.ComparisonOperand.GreaterThan"/>.</value>
		/// <seealso cref="ComparisonOperand"/>
		/// <seealso cref="Threshold"/>
		/// <exception cref="NotEditableException">Setting this property when this object is locked.</exception>
		public ComparisonOperand Operand
		{
			get
			{
				return s_operand.GetValue(this);
			}
			set
			{
				if (LockedByParent)
				{
					throw new NotEditableException();
				}

				s_operand.SetValue(this, value);
			}
		}


		/// <summary>
		/// Occurs when the comparison operand changes.
		/// </summary>
		public event EventHandler OperandChanged;

		private void OnOperandChanged(EventArgs e)
		{
			if (OperandChanged != null)
			{
				OperandChanged(this, e);
			}
		}
		#endregion

		#region Inputs
		protected override IEnumerable<ChannelKey> Inputs
		{
			get
			{
				ChannelKey channel = Channel;

				// A null channel yields an empty sequence, not a null entry.
				if (channel != null)
				{
					yield return channel;
				}
			}
		}
		#endregion

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
		protected override MathNode BuildEvaluationTree()
		{
			ChannelKey channelKey = Channel;

			// The key must resolve to a Channel. Any other resource, or an unresolved key, cannot
			// be evaluated.
			Channel channel = Setup.ResolveResource(channelKey) as Channel;

			if (channel == null)
			{
				throw new NotSupportedException();
			}

			ChannelNode channelNode = new ChannelNode
			{
				Name = channelKey.Name,
				DataType = channel.DataType.AsTypeCode()
			};

			// Select over three operands: when the comparison holds the result is 1.0, otherwise
			// 0.0.
			return new NaryNode(MathOperator.If, 3)
			{
				MathNodeList =
				{
					BuildComparison(channelNode, Threshold, Operand),
					new ConstNode(1.0),
					new ConstNode(0.0)
				}
			};
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Caller to dispose of returned object")]
		private static MathNode BuildComparison(ChannelNode channel, Value threshold, ComparisonOperand comparison)
		{
			double contents;

			// Never convert boolean comparisons
			if (comparison.IsBooleanComparison())
			{
				contents = 0.0;
			}
			else
			{
				// The threshold is converted from its own quantity and unit into the default unit,
				// so it matches the channel node's values.
				contents = UnitsDatabase.Instance.Convert(threshold.Contents, threshold.Quantity, threshold.Unit, default(Unit));
			}

			MathOperator op = comparison.ToMathOperator();

			return new BinaryNode(channel, new ConstNode(contents), op);
		}

		private static readonly SmartProperty<ChannelKey, ThresholdCondition> s_channel;
		private static readonly SmartProperty<Value, ThresholdCondition> s_threshold;
		private static readonly SmartProperty<ComparisonOperand, ThresholdCondition> s_operand;

		private static readonly SmartProperty<ChannelRequirement, ThresholdCondition> s_requirement;
	}
}
