/*
 * Saves and restores which groups of the grouped setup list are collapsed, keeping each group as a
 * string in the application settings. Load yields the current groups whose names are in the saved
 * collection, and Save replaces that collection and writes the settings. Both go through
 * GetGroupName, so a group maps to the same string on save and load. While grouping is off, Load
 * yields nothing and Save stores an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace DordaVio.Toolset.Shell.Setup
{
	internal static class CollapsedSetupGroupPersistence
	{
		#region Fields
		/// <summary>
		/// Standard groups are stored under these fixed strings, not under their enum names.
		/// </summary>
		private static readonly Dictionary<StandardSetupGroup, string> s_standardSetupGroupNameLookup = new Dictionary<StandardSetupGroup, string>
			{
				{ StandardSetupGroup.Favorites, "204A08C0-E6E2-496C-88F7-9AC60F318519" },
				{ StandardSetupGroup.NoTags, "BAB4B33F-1062-476B-910E-78BD99FCADFA" },
				{ StandardSetupGroup.NoProject, "5B50B287-2511-4517-AE17-C2C8A5BBE8BD" },
			};
		#endregion Fields

		/// <summary>
		/// Returns those of the current groups that were saved as collapsed.
		/// </summary>
		/// <param name="currentGroups">collection of current setup groups.</param>
		public static IEnumerable<object> Load(IEnumerable<object> currentGroups)
		{
			var settings = Properties.Settings.Default;
			// Load is an iterator, so the settings are read only when the result is enumerated; a
			// missing collection yields nothing.
			if (settings.SetupGrouping != SetupGrouping.None
				&& settings.SetupGroupingCollapsedGroups != null)
			{
				foreach (var group in currentGroups)
				{
					if (settings.SetupGroupingCollapsedGroups.Contains(GetGroupName(group)))
					{
						yield return group;
					}
				}
			}
		}

		public static void Save(IEnumerable<object> collapsedGroups)
		{
			var settings = Properties.Settings.Default;
			var list = new StringCollection();
			if (settings.SetupGrouping != SetupGrouping.None)
			{
				foreach (var collapsedGroup in collapsedGroups)
				{
					list.Add(GetGroupName(collapsedGroup));
				}
			}
			settings.SetupGroupingCollapsedGroups = list;
			settings.Save();
		}

		private static string GetGroupName(object group)
		{
			string result;
			if (group is StandardSetupGroup)
			{
				var standardGroup = (StandardSetupGroup)group;
				// A StandardSetupGroup value that is not in the table makes the indexer throw
				// KeyNotFoundException.
				result = s_standardSetupGroupNameLookup[standardGroup];
			}
			else if (group is DateTime)
				result = ((DateTime)group).ToShortDateString();
			else
			{
				// Every other group, such as a tag or a property value, is stored as its ToString
				// text.
				result = group.ToString();
			}
			return result;
		}
	}
}
