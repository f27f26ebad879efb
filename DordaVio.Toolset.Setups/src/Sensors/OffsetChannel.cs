using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Functions;
using DordaVio;

namespace DordaVio.Toolset.Setups.Sensors
{
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	internal sealed class OffsetChannel : BaseMathChannel
	{
		const int s_currentVersion = 1;
		readonly SensorChannel m_sensorChannel;
		MathFunction m_function;
		static readonly SmartProperty<ChannelRequirement, OffsetChannel> s_creationRequirement = CreateHiddenProperty(new SmartPropertyData<OffsetChannel, ChannelRequirement>());
		readonly List<Channel> m_snapshotChannels = new List<Channel>();

		/// <summary>
		/// Copies name, quantity, data type, enabled state and units from the sensor channel; the
		/// user unit is copied only when the quantity is NoQuantity.
		/// </summary>
		public OffsetChannel(SensorChannel sensorChannel)
		{
			m_sensorChannel = sensorChannel;
			m_function = sensorChannel.Function;
			m_sensorChannel.FunctionTypeChanged += m_sensorChannel_FunctionTypeChanged;

			UpdateName();
			Quantity = m_sensorChannel.Quantity;
			DataType = m_sensorChannel.DataType;
			IsEnabled = m_sensorChannel.IsEnabled;

			OutputUnit = m_sensorChannel.OutputUnit;
			if (m_sensorChannel.Quantity == Quantity.NoQuantity)
				UserUnit = m_sensorChannel.UserUnit;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Deserialize(BinaryReader reader)
		{
			// The version is read first so a stream written by a newer format is refused before
			// the base class reads anything.
			int persistenceVersion = reader.ReadInt32();
			if (persistenceVersion > s_currentVersion)
				throw new IOException(PersistenceVersionTooNew);
			
			// deserialize the base class
			base.Deserialize(reader);

			// update all the properties that depend on the deserialization
			UpdateName();
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		protected override void Serialize(BinaryWriter writer)
		{
			// Must be written before the base data, matching the read order in Deserialize.
			writer.Write(s_currentVersion);

			// serialize the base class
			base.Serialize(writer);
		}

		protected override MathFunction GetFunction()
		{
			return m_sensorChannel.Function;
		}

		public override ChannelKey GetKeyInput()
		{
			return m_sensorChannel.KeyVariable.Snapshot;
		}

		/// <summary>
		/// Each sensor input snapshot is added with int.MaxValue; Add throws if a snapshot key is
		/// already present in the base result.
		/// </summary>
		protected override IDictionary<ChannelKey, int> GetChannelInputInformation()
		{
			IDictionary<ChannelKey, int> result = base.GetChannelInputInformation();
			
			// Add the inputs form the sensor channel
			foreach (VariableMathInputData input in m_sensorChannel.VariableInputs)
				result.Add(input.Snapshot, int.MaxValue);

			// done
			return result;
		}
		
		/// <summary>
		/// Variable inputs are matched by snapshot name; constants and unmatched names fall through
		/// to the base lookup.
		/// </summary>
		protected override MathInputData GetMathInputDataForInput(string name, bool isConstant)
		{
			MathInputData result = null;

			// See if it is one of the variable inputs
			if (!isConstant)
			{
				foreach (VariableMathInputData inputData in m_sensorChannel.VariableInputs)
				{
					if (inputData.Snapshot.Name == name)
					{
						result = inputData;
						break;
					}
				}
			}

			// get this to answer for us
			return result ?? base.GetMathInputDataForInput(name, isConstant);
		}

		/// <summary>
		/// The base tree is cloned before renaming its channel nodes, so the renaming in
		/// ChangeInputToSnapshot applies only to the copy.
		/// </summary>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification="Caller to dispose of returned object")]
		protected override MathNode GenerateEvaluationTree()
		{
			// Generate the essentials
			MathNode rightNode = base.GenerateEvaluationTree().Clone();

			// Change the variable node names to the name of the snapshot for that variable
			rightNode.Traverse(ChangeInputToSnapshot);

			// Get the offset value
			Value offsetValue = m_sensorChannel.Target;
			// The target may be held in another unit, so it is converted to OutputUnit before
			// being subtracted from the function output.
			double offset = UnitsDatabase.Instance.Convert(
				offsetValue.Contents, offsetValue.Quantity, offsetValue.Unit, OutputUnit);

			// Return the subtraction node
			return new BinaryNode(new ConstNode(offset), rightNode, MathOperator.Subtract);
		}

		/// <summary>
		/// Only the first input whose name matches is applied to a node; other node kinds pass
		/// through unchanged.
		/// </summary>
		MathNode ChangeInputToSnapshot(MathNode node)
		{
			// See id this is a channel node
			if (node is ChannelNode channelNode)
			{
				// See if this is the channel that we are inputting to
				foreach (VariableMathInputData inputData in m_sensorChannel.VariableInputs)
				{
					if (channelNode.Name == inputData.Input.Name)
					{
						// change it
						channelNode.Name = inputData.Snapshot.Name;
						break;
					}
				}
			}

			// pass on
			return node;
		}

		void UpdateName()
		{
			Name = string.Format(CultureInfo.CurrentCulture,
				SensorResources.OffsetChannelName, m_sensorChannel.Name);
		}

		/// <summary>
		/// The requirement is keyed by Name, so UpdateName must already have run; rates are
		/// resolved last because they write into this requirement.
		/// </summary>
		protected override void OnInitialized()
		{
			// Do the default
			base.OnInitialized();

			// Listen for snapshot changes
			Setup.ResourcesChanged += Setup_ResourcesChanged;

			// Set the requirement
			s_creationRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None,
				FixedRequirements.None) { RateConstraintsApply = true, Key=new ChannelKey(Name)});

			// Resolve the channels
			ResolveSnapshotChannels();
		}

		/// <summary>
		/// Snapshot channels are only re-resolved when an added or removed channel key is one of
		/// this sensor's snapshots.
		/// </summary>
		void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
		{
			// Make sure the channel keys have changed
			if (e.ContainsType<ChannelKey>())
			{
				// Check all the snapshots
				foreach (VariableMathInputData inputData in m_sensorChannel.VariableInputs)
				{
					// Do a check for the key in add/remove
					if (e.Added.Contains(inputData.Snapshot) ||
						e.Removed.Contains(inputData.Snapshot))
					{
						// update the snapshot channel stuff
						ResolveSnapshotChannels();
						break;
					}
				}
			}
		}

		internal void InputChanged()
		{
			ResolveSnapshotChannels();
		}

		/// <summary>
		/// Handlers are detached from the previous set first so a channel is never subscribed
		/// twice. Snapshots that do not resolve to a Channel are skipped.
		/// </summary>
		void ResolveSnapshotChannels()
		{
			foreach (Channel channel in m_snapshotChannels)
				channel.RatesChanged -= channel_RatesChanged;
			m_snapshotChannels.Clear();

			foreach (VariableMathInputData inputData in m_sensorChannel.VariableInputs)
			{
				// These are channels, so cast to that
				if (Setup.ResolveResource(inputData.Snapshot) is Channel channel)
				{
					// listen to it's changes
					channel.RatesChanged += channel_RatesChanged;

					// keep track
					m_snapshotChannels.Add(channel);
				}
			}

			// update them
			UpdateOutputRateRequirements();
		}

		void channel_RatesChanged(object sender, EventArgs e)
		{
			UpdateOutputRateRequirements();
		}

		/// <summary>
		/// The maximum is the lowest MaximumRate among the inputs, capped at the system maximum;
		/// with no inputs it stays the system maximum.
		/// </summary>
		void UpdateOutputRateRequirements()
		{
			// iterate over the channels and get the lowest rate of them all
			int lowestRate = Setup.DeviceParameters.MaximumSystemRate;
			foreach (Channel channel in m_snapshotChannels)
			{
				if (lowestRate > channel.MaximumRate)
					lowestRate = channel.MaximumRate;
			}

			ChannelRequirement requirements = s_creationRequirement.GetValue(this);
			requirements.Minimum = Setup.DeviceParameters.MinimumSystemRate;
			requirements.Maximum = lowestRate;
		}

		/// <summary>
		/// OnFunctionChanging is skipped when no previous function existed, but OnFunctionChanged
		/// always follows.
		/// </summary>
		void m_sensorChannel_FunctionTypeChanged(object sender, EventArgs e)
		{
			if (m_function != null)
				OnFunctionChanging();
			m_function = m_sensorChannel.Function;
			OnFunctionChanged();
		}
	}
}
