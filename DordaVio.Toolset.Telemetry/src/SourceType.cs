/*
 * Lists the kinds of telemetry source: several serial and Ethernet radio types, and a toolset
 * server.
 */
namespace DordaVio.Toolset.Telemetry
{
    using DordaVio.Toolset.Telemetry.Properties;

    [EnumResourceManagerForLabels(typeof(Resources))]
    public enum SourceType
    {
        P192SRadio,
        P900Radio,
        CustomSerialRadio,
        CustomEthernetRadio,
        UdpEthernetRadio,
        ToolsetServer,
        GsmSerialRadio
    }
}
