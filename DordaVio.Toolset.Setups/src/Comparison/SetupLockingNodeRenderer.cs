using System.Globalization;
using DordaVio.Toolset.Setups.Nodes;

namespace DordaVio.Toolset.Setups.Comparison
{
	/// <summary>
	/// Renders the <see cref="SetupLockingNode"/> as comparison data: the user groups with their levels, the locking
	/// option of each configurable node, and (when user levels are shown) the least privileged level allowed for each
	/// user level option.
	/// </summary>
	public sealed class SetupLockingNodeRenderer : SetupNodeRenderer
	{
		internal SetupLockingNodeRenderer(SetupLockingNode node)
			: base(node, null)
		{
			if (IsLocked)
				return;

			foreach (var group in node.UserGroups)
				UserGroups[group.Name] = group.Level.ToString(CultureInfo.InvariantCulture);

			foreach (var configuration in node.ConfigurableNodes)
			{
				foreach (var option in configuration.LockingOptions)
					LockingOptions[configuration.Node.Name + " / " + option.Name] = option.IsEnabled.ToString(CultureInfo.InvariantCulture);
			}

			if (node.ShowUserLevels)
			{
				foreach (var options in node.UserLevelConfigurations)
				{
					foreach (var option in options.Options)
						UserLevelOptions[options.Name + " / " + option.Name] = option.LeastPrivilegedUserLevelAllowed.ToString(CultureInfo.InvariantCulture);
				}
			}
		}

		/// <summary>Gets the level of each user group, by group name.</summary>
		public ReportDictionary UserGroups { get; } = new ReportDictionary();

		/// <summary>Gets the state of each locking option, by node and option name.</summary>
		public ReportDictionary LockingOptions { get; } = new ReportDictionary();

		/// <summary>Gets the least privileged level allowed for each user level option, by options and option name.</summary>
		public ReportDictionary UserLevelOptions { get; } = new ReportDictionary();
	}
}
