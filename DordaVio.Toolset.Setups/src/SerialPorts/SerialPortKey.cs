namespace DordaVio.Toolset.Setups.SerialPorts
{
	using System;
	using System.IO;

	/// <summary>
	///		A key for an <see cref="SerialPort"/>.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class SerialPortKey : ResourceKey
	{
		/// <summary>
		/// Registers the display name once for the type, before any key of this type is created or
		/// read from a stream.
		/// </summary>
		static SerialPortKey()
		{
			RegisterTypeDisplayName(typeof(SerialPortKey), SerialPortsResources.SerialPortTypeName);
		}

		/// <summary>
		///		Initializes a new instance of the <see cref="SerialPortKey"/> class.
		/// </summary>
		/// <param name="name">The name of the resource.</param>
		public SerialPortKey(string name) : base(name)
		{
		}

		/// <summary>
		///		Initializes a new instance of the <see cref="SerialPortKey"/> class.
		/// </summary>
		/// <param name="reader">The reader containing the persistent information.</param>
		public SerialPortKey(BinaryReader reader) : base(reader)
		{
		}
	}
}
