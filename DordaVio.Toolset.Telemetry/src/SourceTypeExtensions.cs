using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// This is an extension class for <see cref="SourceType"/>.
	/// </summary>
	/// <allowreentrantcalls>false</allowreentrantcalls>
	/// <allowresponseprocessing>false</allowresponseprocessing>
	public static class SourceTypeExtensions
	{
		/// <summary>
		/// Determines if the source type is for a radio.
		/// </summary>
		///
		/// <param name="sourceType">One of the <see cref="SourceType"/> values
		/// representing the type of data stream.</param>
		///
		/// <returns>True if the type is from a radio, false if it is from a server.
		/// </returns>
		///
		/// <exception cref="UnexpectedEnumValueException"><paramref
		/// name="sourceType"/> is not a known value.</exception>
		public static bool IsRadio(this SourceType sourceType)
		{
			// Must be kept in step with the SourceType enum and with CreateSource, since a new
			// member with no case here throws.
			bool result;
			switch (sourceType)
			{
				case SourceType.P192SRadio: result = true; break;
				case SourceType.P900Radio: result = true; break;
				case SourceType.CustomSerialRadio: result = true; break;
				case SourceType.CustomEthernetRadio: result = true; break;
				case SourceType.UdpEthernetRadio: result = true; break;
				case SourceType.GsmSerialRadio: result = true; break;

				// ToolsetServer is the only source type here that is not a radio.
				case SourceType.ToolsetServer: result = false; break;

				default: throw new UnexpectedEnumValueException("sourceType",
					(int)sourceType, typeof(SourceType));
			}
			return result;
		}
	}
}
