/*
 * Turns a code package's manifest into update payloads and runs its PC-side files.
 * ProcessCodeFiles walks each code file, finds or creates a component view model by name in the
 * caller's list, pushes the new version details into it, and pairs each file's payload with the
 * view models it updates. ProcessPCFiles copies each PC file to a temporary path that keeps its
 * own extension, opens it through the shell with the manifest's verb, waits for it to finish, then
 * deletes both temporary paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Qualefen.Chp.CodePackage;
using DordaVio;
using DordaVio.Diagnostics;

namespace Qualefen.Chp.FirmwareUpdate
{
    public static class CodeLoadingHelper
    {
        private const string s_source = "CodeLoadingHelper";

        /// <summary>
        /// Adds a new view model to the caller's components list for any name it does not already
        /// hold, so that list grows as a side effect. The result has one entry per code file.
        /// </summary>
        public static IReadOnlyDictionary<CodeLoadingPayload, IEnumerable<DeviceComponentViewModel>> ProcessCodeFiles(IForceFirmwareUpdate forceFirmwareUpdate, IList<DeviceComponentViewModel> components, CodePackage.CodePackage codePackage)
        {
            var payloads = new Dictionary<CodeLoadingPayload, IEnumerable<DeviceComponentViewModel>>();

            foreach (CodeFile codeFile in codePackage.Manifest.CodeFiles)
            {
                var codeFileComponents = new List<DeviceComponentViewModel>();
                var componentVersions = new List<ComponentVersion>();

                // A file-level entry is added only when the file has its own version and no
                // component fell back to it. For example, with file version 2.1 and a component A
                // that has no version, A takes 2.1 and addCodeFile becomes false, so the file's
                // display name gets no separate entry.
                bool addCodeFile = codeFile.Version != null;
                if (codeFile.Components != null)
                    foreach (CodePackage.Component component in codeFile.Components.Content)
                    {
                        // Names are matched exactly, and only the first match is used.
                        var viewModel = components.FirstOrDefault(item => item.Name == component.Name);
                        if (viewModel == null)
                        {
                            viewModel = new DeviceComponentViewModel(forceFirmwareUpdate, component.Name, string.Empty);
                            components.Add(viewModel);
                        }
                        CodePackage.Version version = null;
                        if (component.Version != null)
                            version = component.Version;
                        else
                        {
                            version = codeFile.Version;
                            addCodeFile = false;
                        }
                        if (version != null)
                        {
                            // An empty or null number gives a null version. A string that
                            // System.Version cannot parse throws and ends the whole call.
                            var machinedVersion = !string.IsNullOrEmpty(version.Number) ? new System.Version(version.Number) : null;
                            viewModel.SetNewVersionDetails(machinedVersion, version.DisplayDescription);
                            codeFileComponents.Add(viewModel);
                            componentVersions.Add(new ComponentVersion(component.Name, machinedVersion, version.DisplayDescription, version.MatchPattern));
                        }
                        else
                        {
                            // A component with no version of its own and none on its file is left
                            // out of both lists. The loop then moves on to the next component.
                            Log.Add(Severity.Medium, s_source, "Failed to determine version information for: {0}", component.Name);
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Properties.Resources.CodeFileNotValid, Properties.Resources.Title_Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        }
                    }
                if (addCodeFile)
                {
                    var viewModel = components.FirstOrDefault(item => item.Name == codeFile.DisplayName);
                    if (viewModel == null)
                    {
                        viewModel = new DeviceComponentViewModel(forceFirmwareUpdate, codeFile.DisplayName, string.Empty);
                        components.Add(viewModel);
                    }
                    var machinedVersion = !string.IsNullOrEmpty(codeFile.Version.Number) ? new System.Version(codeFile.Version.Number) : null;
                    viewModel.SetNewVersionDetails(machinedVersion, codeFile.Version.DisplayDescription);
                    codeFileComponents.Add(viewModel);
                    componentVersions.Add(new ComponentVersion(codeFile.DisplayName, machinedVersion, codeFile.Version.DisplayDescription, codeFile.Version.MatchPattern));
                }

                // Every code file yields a payload, even when its component list is empty.
                var payload = new CodeLoadingPayload(codeFile, codePackage.GetCodeStream(codeFile), componentVersions);
                payloads.Add(payload, codeFileComponents);
            }

            return payloads;
        }

        public static void ProcessPCFiles(CodePackage.CodePackage codePackage)
        {
            foreach (PCFile pcFile in codePackage.Manifest.PCFiles)
            {
                // GetTempFileName creates an empty file. dataPath differs from it only by
                // extension, so both paths are deleted separately.
                var tempPath = Path.GetTempFileName();
                try
                {
                    var extension = Path.GetExtension(pcFile.Path);
                    // Keeping the original extension lets the shell choose the handler and the
                    // verbs for that file type.
                    var dataPath = Path.ChangeExtension(tempPath, extension);
                    using (var source = codePackage.GetPCFileStream(pcFile))
                    using (var target = new FileStream(dataPath, FileMode.Create))
                        source.CopyTo(target);
                    try
                    {
                        var startInfo = new ProcessStartInfo(dataPath);
                        startInfo.Verb = pcFile.Verb;
                        startInfo.UseShellExecute = true;
                        // If the file type does not support the verb, the file is skipped without
                        // any notice.
                        if (startInfo.Verbs.Contains(startInfo.Verb))
                            using (var process = new Process { StartInfo = startInfo })
                            {
                                // Waiting for exit means the copy is deleted only after its
                                // handler has finished. Start returns false when no new process is
                                // started, and then nothing is awaited.
                                if (process.Start())
                                    process.WaitForExit();
                            }
                    }
                    catch (Win32Exception ex)
                    {
                        // Only launch failures are logged here. Other exceptions pass upward after
                        // both finally blocks have run.
                        Log.Add(s_source, ex);
                    }
                    finally
                    {
                        dataPath.TryDelete();
                    }
                }
                finally
                {
                    tempPath.TryDelete();
                }
            }
        }
    }
}
