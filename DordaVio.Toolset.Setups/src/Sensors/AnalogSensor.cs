using System;
using System.Collections.Generic;
using System.IO;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.IO;

namespace DordaVio.Toolset.Setups.Sensors
{
	/// <summary>
	/// The common base type of sensors that provide an analog signal.
	/// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
	public abstract class AnalogSensor : Sensor
	{
		// current persistence version of this class
		private const int s_currentPersistenceVersion = 1;

		/// <summary>
		/// Persisted after the base data; Deserialize and Serialize must keep that order.
		/// </summary>
		private static readonly SmartProperty<SensorChannel,AnalogSensor> s_sensorChannel
			= CreateProperty<SensorChannel,AnalogSensor>(
					(sensor => sensor.SensorChannel),
					new SetupElementData<AnalogSensor,SensorChannel>());

		protected AnalogSensor(VariableMathInputData keyVariable)
		{
			if (keyVariable == null)
			{
				throw new ArgumentNullException("keyVariable");
			}

			// The channel resolves its key lazily by variable name through the subclass, so it
			// follows later renames or input changes.
			s_sensorChannel.SetValue(this, new SensorChannel(keyVariable, () => ResolveSensorChannelVariable(keyVariable.Name)));
		}

		/// <summary>
		/// Maps a variable name to the channel key that supplies it; called on demand by the sensor
		/// channel.
		/// </summary>
		protected abstract ChannelKey ResolveSensorChannelVariable(String variable);

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			// A version newer than s_currentPersistenceVersion is rejected before the base class
			// reads anything.
			int persistenceVersion = reader.ReadInt32();
			if (persistenceVersion > s_currentPersistenceVersion)
			{
				throw new IOException(PersistenceVersionTooNew);
			}

			base.Deserialize(reader);

			s_sensorChannel.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}

			writer.Write(s_currentPersistenceVersion);
			base.Serialize(writer);

			s_sensorChannel.Write(this, writer);
		}

		/// <summary>
		/// The variable for the sensor proper
		/// </summary>
		public SensorChannel SensorChannel
		{
			get { return s_sensorChannel.GetValue(this); }
		}

		/// <summary>
		/// Gets the keys of the channels that this element will output.
		/// </summary>
		/// <returns>A collection of <see cref="ChannelKey"/>s identifying the output of this element.</returns>
		public override IEnumerable<ChannelKey> GetOutputChannelKeys()
		{
			var name = SensorChannel.Name;
			// An unnamed sensor channel yields no output key, so it returns an empty sequence
			// rather than a key with an empty name.
			if (!String.IsNullOrEmpty(name))
			{
				yield return new ChannelKey(name);
			}
		}
	}
}
