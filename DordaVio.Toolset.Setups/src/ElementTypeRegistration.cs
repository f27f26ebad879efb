using DordaVio.Toolset.Metadata;

// The element types of setups register their factories (and resolvers) when the metadata context starts: the
// context runs each named public static method once, so that a setup made afterwards has all its element types.
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Metadata.Core.Channels.ChannelIdentifierFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Metadata.Core.Channels.ChannelUsageResolver), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Metadata.Core.Channels.DebugChannelFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Nodes.UserGroupFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Channels.MathChannelFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Constants.MathConstantFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Alarms.AlarmFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.LookupTables.LookupTableFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Leds.LedPatternFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Streams.CanDecodeStreamFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Streams.CanEncodeStreamFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Streams.SerialDecodeStreamFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Streams.SerialEncodeStreamFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Sensors.AnalogVoltageSensorFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Sensors.AnalogPushButtonSensorFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Sensors.DigitalPushButtonSensorFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Sensors.LoadCellSensorFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Sensors.ThermocoupleSensorFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Sensors.RotationalSensorFactory), "Register")]
[assembly: RunMethodOnStartup(typeof(DordaVio.Toolset.Setups.Sensors.DF11IRotationalSensorFactory), "Register")]
