/*
 * Writes environment and hardware details to the diagnostics log under one fixed source name, off
 * the caller's thread. The public entry point queues the worker on the thread pool and returns at
 * once, so entries appear later and the caller gets no error back. The worker logs runtime and
 * culture facts first, then queries WMI for processor and boot details. Any exception in that part
 * is swallowed and skips the remaining entries, but the data-access line is still attempted
 * afterwards.
 */
using System;
using System.Globalization;
using System.Management;
using System.Threading;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.Shell {
	internal static class SystemInformation {
		/// <summary>
		/// Source tag passed with every entry, so these lines can be filtered together in the log.
		/// </summary>
		private const string s_source = "SystemInformation";

		/// <summary>
		/// Logs the System environment information and hardware details to the Diagnostic log.
		/// </summary>
		public static void LogSystemInfo() {
			// Do this on a thread pool thread so the main UI can get on with loading itself without
			// waiting for environment details to be produced.
			ThreadPool.QueueUserWorkItem(AddSystemDetailsToLog);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static void AddSystemDetailsToLog(object threadInfo) {
			// This places system information into the diagnostics log.
			try {
				Log.Add(Severity.Info, s_source, Environment.OSVersion.ToString());
				Log.Add(Severity.Info, s_source, "{0} logical processors", Environment.ProcessorCount);
				Log.Add(Severity.Info, s_source, "CLR Version {0}", Environment.Version);
				Log.Add(Severity.Info, s_source, "Culture: {0}", CultureInfo.CurrentCulture.EnglishName);
				Log.Add(Severity.Info, s_source, "UI Culture: {0}", CultureInfo.CurrentUICulture.EnglishName);
				Log.Add(Severity.Info, s_source, "Installed UI Culture: {0}", CultureInfo.InstalledUICulture.EnglishName);

				using (ManagementClass cpu = new ManagementClass("Win32_Processor")) {
					// Each processor instance WMI reports gets its own line, so a two-socket
					// machine logs two lines.
					foreach (ManagementObject obj in cpu.GetInstances()) {
						Log.Add(Severity.Info, s_source, "{0} ({1}) {2}MHz (Current {3}MHz), {4} Cores, {5} Logical Processors",
							obj.Properties["Name"].Value,
							obj.Properties["Description"].Value,
							obj.Properties["MaxClockSpeed"].Value,
							obj.Properties["CurrentClockSpeed"].Value,
							obj.Properties["NumberOfCores"].Value,
							obj.Properties["NumberOfLogicalProcessors"].Value);
					}
				}
				using (ManagementClass numProcessors = new ManagementClass("Win32_OperatingSystem")) {
					foreach (ManagementObject obj in numProcessors.GetInstances()) {
						var lastBoot = obj.Properties["LastBootUpTime"].Value;
						// A null boot time is skipped rather than passed to the converter.
						if (lastBoot != null) {
							// WMI returns the boot time as a DMTF datetime string, which the
							// converter parses into a DateTime.
							DateTime lastBootTime = ManagementDateTimeConverter.ToDateTime(lastBoot.ToString());
							Log.Add(Severity.Info, s_source, "Last boot: {0}",
								lastBootTime.ToLocalTime().ToString("R", CultureInfo.InvariantCulture));
						}
					}
				}
			}
			catch { }

			// Sits outside the try, so it runs even when a WMI query threw; it is skipped when the
			// description is null or empty.
			if (!string.IsNullOrEmpty(ApplicationDetails.DataAccessProductDescription)) {
				Log.Add(Severity.Info, s_source, "{0} {1}",
					ApplicationDetails.DataAccessProductDescription,
					ApplicationDetails.DataAccessVersion);
			}
		}
	}
}
