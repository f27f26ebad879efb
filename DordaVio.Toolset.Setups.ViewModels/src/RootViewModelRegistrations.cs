// The root view model of each element family: the shell's navigation (NavigationService) looks up the element
// selected, or the nearest ancestor registered here, and shows the root view model registered for its type.

using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Alarms;
using DordaVio.Toolset.Setups.Leds;
using DordaVio.Toolset.Setups.LookupTables;
using DordaVio.Toolset.Setups.Nodes;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.Setups.ViewModels.Home;
using DordaVio.Toolset.Setups.ViewModels.Leds;
using DordaVio.Toolset.Setups.ViewModels.LookupTables;
using DordaVio.Toolset.Setups.ViewModels.Nodes;
using DordaVio.Toolset.Setups.ViewModels.Sensors;
using DordaVio.Toolset.Setups.ViewModels.Streams;

[assembly: RegisterRootViewModel(typeof(RootFolder), typeof(HomeRootViewModel))]
[assembly: RegisterRootViewModel(typeof(MathNode), typeof(MathNodeRootViewModel))]
[assembly: RegisterRootViewModel(typeof(SensorsNode), typeof(SensorNodeRootViewModel))]
[assembly: RegisterRootViewModel(typeof(StreamsNode), typeof(StreamsRootViewModel))]
[assembly: RegisterRootViewModel(typeof(LedConfigurationNode), typeof(LedConfigurationNodeRootViewModel))]
[assembly: RegisterRootViewModel(typeof(LookupTablesNode), typeof(LookupTablesNodeRootViewModel))]
[assembly: RegisterRootViewModel(typeof(AlarmsNode), typeof(AlarmsNodeRootViewModel))]
[assembly: RegisterRootViewModel(typeof(ChannelRatesNode), typeof(ChannelRatesRootViewModel))]
[assembly: RegisterRootViewModel(typeof(DebugChannelsNode), typeof(DebugChannelsRootViewModel))]
[assembly: RegisterRootViewModel(typeof(SetupLockingNode), typeof(SetupLockingRootViewModel))]
