using System;
using System.IO;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// Defines a placeholder telemetry radio that is never persisted.
	/// </summary>
	/// <allowreentrantcalls>false</allowreentrantcalls>
	/// <allowresponseprocessing>false</allowresponseprocessing>
	public sealed class DummyRadio : Radio
	{
		/// <summary>
		/// Initializes a new instance of the DummyRadio class.
		/// </summary>
		///
		/// <param name="name">Name to use for the dummy radio.</param>
		public DummyRadio(string name)
		{
			// Null and empty names both throw ArgumentNullException.
			if (string.IsNullOrEmpty(name))
				{ throw new ArgumentNullException("name"); }
			Name = name;
		}

		/// <summary>
		/// Not supported; this radio type is never persisted.
		/// </summary>
		///
		/// <param name="reader">The binary reader that can be used to retrieve
		/// persistent data.</param>
		protected override void Deserialize(BinaryReader reader)
		{
			// Persisting this type always throws, so a DummyRadio must never be left in a
			// collection that gets saved.
			throw new NotSupportedException(
				"This radio type should not be persisted!");
		}

		/// <summary>
		/// Not supported; this radio type is never persisted.
		/// </summary>
		///
		/// <param name="writer">The binary writer that can be used to store
		/// persistent data.</param>
		protected override void Serialize(BinaryWriter writer)
		{
			throw new NotSupportedException(
				"This radio type should not be persisted!");
		}

		/// <summary>
		/// Returns the type of telemetry generator that should deal with components
		/// of this type.
		/// </summary>
		///
		/// <value>One of the <see cref="Telemetry.SourceType"/> values
		/// specifying the type of telemetry source that this object represents.</value>
		public override SourceType SourceType
		{
			get
			{
				// Reports the UDP Ethernet type, so switches on SourceType treat it as a UDP
				// radio, and a stream saved with it would be recreated as a UdpEthernetRadio.
				return SourceType.UdpEthernetRadio;
			}
		}
	}
}
