/*
 * Command-line tool that takes one .ctdi file path, reads a DeviceFirmwareInfo from it through a
 * BinaryReader, and writes its compatible device names and firmware components into two cache
 * files under a per-user application data folder. Main validates the arguments first, and loading
 * and cache population run only when validation succeeds. The cache folder is created by a static
 * field initializer before it is used. Failures while loading or while writing the caches are
 * rethrown wrapped in a general Exception whose message names the file involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.Communication;
using Qualefen.Chp.FirmwareUpdate;

namespace DordaVio.CalTool.DeviceFirmwareInfoLoader
{
    internal class Program
    {
        #region Static members
        const string s_companyName = "Qualefen";
        /// <summary>
        /// CreateHiddenStore also creates the directory, so the Path.Combine calls below always
        /// point into an existing folder.
        /// </summary>
        private static readonly string s_hiddenStore = CreateHiddenStore();
        private const string s_components = "Components.bin";
        private const string s_compatibility = "Compatibility.bin";
        private const string s_fileExtension = ".ctdi";
        /// <summary>
        /// Exactly one argument is accepted: the path of the .ctdi file.
        /// </summary>
        private static readonly int s_expectedArgCount = 1;
        #endregion

        #region Program entry point
        static void Main(string[] args)
        {
            // When validation fails, the reason has already been printed and Main returns without
            // throwing.
            if (ValidateCommandLine(args, out string path))
            {
                DeviceFirmwareInfo deviceFirmwareInfo = LoadDeviceFirmwareInfo(path);
                PopulateFirmwareCache(deviceFirmwareInfo);
            }
        }

        /// <summary>
        /// Validates contents of command line.
        /// </summary>
        private static bool ValidateCommandLine(string[] args, out string path)
        {
            // Stays false unless every check passes; path is still set to args[0] when the
            // extension or existence check fails, so callers must go by the return value.
            bool decision = false;
            path = null;
            if (args.Length == s_expectedArgCount)
            {
                path = args[0];
                // The comparison ignores case, so "data.CTDI" passes; a path with no extension
                // gives an empty string and fails.
                if (!Path.GetExtension(path).Equals(s_fileExtension, StringComparison.OrdinalIgnoreCase))
                {
                    System.Console.WriteLine($"Invalid file extension: {Path.GetExtension(path)}. Expected: .ctdi");
                }
                else if (!File.Exists(path))
                {
                    System.Console.WriteLine($"The file at path '{path}' does not exist.");
                }
                else
                {
                    decision = true;
                }
            }
            else
            {
                System.Console.WriteLine($"Incorrect number of arguments: {args.Length}.");
            }

            return decision;
        }

        /// <summary>
        /// Loads the <see cref="DeviceFirmwareInfo"/> from the specified file path.
        /// </summary>
        /// <param name="filePath">The path to the file containing the <see cref="DeviceFirmwareInfo"/>.</param>
        /// <returns>The loaded <see cref="DeviceFirmwareInfo"/> instance.</returns>
        private static DeviceFirmwareInfo LoadDeviceFirmwareInfo(string filePath)
        {
            // Guard for direct callers; from Main the path has already passed the extension and
            // existence checks.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
            }

            try
            {
                // Both streams are disposed as soon as the constructor returns, so
                // DeviceFirmwareInfo has to read everything it needs from the reader during
                // construction.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    return new DeviceFirmwareInfo(reader);
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is UnauthorizedAccessException || ex is IOException)
            {
                // I/O failures keep the original message in the wrapper; any other exception,
                // including parsing errors from the constructor, falls to the generic handler
                // below.
                throw new Exception($"An error occurred while accessing the file at path '{filePath}': {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new Exception($"An unexpected error occurred while loading the device firmware info from '{filePath}'.", ex);
            }
        }

        /// <summary>
        /// Populates the firmware cache with the specified <see cref="DeviceFirmwareInfo"/>.
        /// </summary>
        /// <param name="deviceFirmwareInfo">The device firmware info to cache.</param>
        private static void PopulateFirmwareCache(DeviceFirmwareInfo deviceFirmwareInfo)
        {
            try
            {
                // Both caches open fixed file names inside the hidden store; leaving the using
                // block disposes componentCache first, then compatibilityCache.
                using (var compatibilityCache = new FirmwareCompatibilityCache(Path.Combine(s_hiddenStore, s_compatibility)))
                using (var componentCache = new FirmwareComponentCache(Path.Combine(s_hiddenStore, s_components)))
                {
                    // Each compatible device name gets one entry pointing it at this file's device
                    // name and version.
                    foreach (string compatibleDeviceName in deviceFirmwareInfo.CompatibleDeviceNames)
                    {
                        compatibilityCache.Add(
                            compatibleDeviceName,
                            deviceFirmwareInfo.DeviceName,
                            deviceFirmwareInfo.DeviceVersion
                        );
                    }

                    // Components are added as key/value pairs in the order FirmwareComponents
                    // enumerates them.
                    foreach (KeyValuePair<string, string> firmwareComponent in deviceFirmwareInfo.FirmwareComponents)
                    {
                        componentCache.Add(firmwareComponent.Key, firmwareComponent.Value);
                    }
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is UnauthorizedAccessException || ex is IOException)
            {
                // An I/O failure in either cache file ends the whole run, and entries added before
                // it are not rolled back by this method.
                throw new Exception($"An error occurred while accessing the file for 'Compatibility.bin' and 'Components.bin': ({ex.Message}).", ex);
            }
            catch (Exception ex)
            {
                throw new Exception($"An unexpected error occurred while populating the firmware cache from 'Compatibility.bin' and 'Components.bin': ({ex.Message}).", ex);
            }
        }

        /// <summary>
        /// Creates hidden store.
        /// For cache which needs to saved in app data folder.
        /// </summary>
        /// <returns>Created hidden store path.</returns>
        private static string CreateHiddenStore()
        {
            // For example, the result is "<ApplicationData>\Qualefen\CalTool".
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), s_companyName, "CalTool");
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // it; if it throws here, the static initializer fails and the type becomes unusable
            // with a TypeInitializationException.
            Directory.CreateDirectory(folderPath);
            return folderPath;
        }
        #endregion
    }
}
