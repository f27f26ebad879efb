using DordaVio.Toolset.NetworkConfiguration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.NetworkConfiguration {
	internal static class AdapterListComparer {

		/// <summary>
		/// Lists match only when they have the same count and each position compares equal, so
		/// order matters.
		/// </summary>
		public static bool AdapterListsMatch(ICollection<ShadowAdapter> listA, ICollection<RealAdapter> listB) {
			var doListsMatch = listA.Cast<AdapterBase>().SequenceEqual(listB.Cast<AdapterBase>(), s_instance);

			return doListsMatch;
		}

		private static readonly AdapterComparer s_instance = new AdapterComparer();

		#region Private AdapterComparer Helper Class

		private class AdapterComparer : IEqualityComparer<AdapterBase> {
			public bool Equals(AdapterBase x, AdapterBase y) {
				if (x == null || y == null)
					return false;

				if (x.ID != y.ID)
					return false;

				// Only the second adapter's status decides which rule applies.
				if (y.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Down) {
					// DHCP (the fact that it's turned on) is enough to say that the two are equal.
					if (x.DhcpEnabled && y.DhcpEnabled) {
						return true;
					}
					// DHCP is on in one instance, but not the other, so this is treated as different.
					else if (y.DhcpEnabled != x.DhcpEnabled) {
						return false;
					}
					// DHCP was not on in either, so we have to compare IP info.
					else {
						return x.IPAddressPairs.SequenceEqual(y.IPAddressPairs);
					}
				}
				else {
					// When the second adapter is down, it only has to contain every pair of the
					// first; extra pairs and DHCP settings are ignored.
					var doesRealHaveAll = true;
					foreach (IPAddressPair item in x.IPAddressPairs) {
						if (!y.IPAddressPairs.Contains(item)) {
							doesRealHaveAll = false;
						}
					}
					return doesRealHaveAll;
				}
			}

			/// <summary>
			/// Uses the instance hash code, so adapters that compare equal can still hash
			/// differently.
			/// </summary>
			public int GetHashCode(AdapterBase adapter) {
				var hash = 0;

				if (adapter != null)
					hash = adapter.GetHashCode();

				return hash;
			}
		}

		#endregion Private AdapterComparer Helper Class
	}
}
