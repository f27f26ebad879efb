using DordaVio.Diagnostics;
using Qualefen.Chp.CodePackage;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Markup;

namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    /// <summary>
    /// This class contains miscellaneous methods related to Fetching files from web - replacing previously existing files.
    /// </summary>
    internal static class WebFile
    {
        private const string s_source = "WebFile";
        
        /// <summary>
        /// Download a <paramref name="sourceUri"/> to a local <paramref name="destinationFilePath"/>
        /// for which download status is reported using the <paramref name="progress"/> function.
        /// Overwrites <paramref name="destinationFilePath"/> if it already exits at the local location
        /// and <paramref name="overwrite"/> is set.
        /// The download can be canceled by
        /// setting the <paramref name="cancel"/> manual reset event.
        /// If errors occur, an error message string is returned in the 
        /// <paramref name="errorMessage"/> argument.
        /// </summary>
        /// <returns>Whether or not the download completed</returns>
        public static bool Download(
            string sourceUri,
            string destinationFilePath,
            bool overwrite,
            ManualResetEvent cancel,
            Action<DownloadProgressChangedEventArgs> progress,
            out string errorMessage)
        {
            var completed = false;
            errorMessage = null;

            Log.Add(Severity.Information, s_source, "Downloading {0} to {1}...", sourceUri, destinationFilePath);

            try
            {
                if (overwrite || !File.Exists(destinationFilePath))
                {
                    var directory = Path.GetDirectoryName(destinationFilePath);

                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    using (var complete = new ManualResetEvent(false))
                    using (var client = new WebClient())
                    {
                        string localErrorMessage = null;

                        client.DownloadFileCompleted += (s, e) =>
                        {
                            if (!e.Cancelled)
                            {
                                if (e.Error == null)
                                {
                                    // Download succeeded
                                    Log.Add(Severity.Debug, s_source, "Downloaded {0}", sourceUri);
                                    complete.Set();
                                }
                                else
                                {
                                    // Error condition - stop everything
                                    localErrorMessage = string.Format(
                                        CultureInfo.CurrentCulture,
                                        UpgradeResources.FailedToDownloadXY,
                                        Path.GetFileName(sourceUri),
                                        e.Error);

                                    Log.Add(
                                        Severity.Error,
                                        s_source,
                                        localErrorMessage);

                                    cancel.Set();
                                }
                            }
                            else
                            {
                                // Cancel - stop here
                                Log.Add(Severity.Information, s_source, "Download of {0} canceled", sourceUri);
                                cancel.Set();
                            }
                        };

                        client.DownloadProgressChanged += (s, e) => progress(e);

                        try
                        {
                            client.DownloadFileTaskAsync(sourceUri, destinationFilePath);

                            completed = WaitHandle.WaitAny(new ManualResetEvent[] { cancel, complete }) == 1;
                        }
                        finally
                        {
                            client.CancelAsync();
                        }

                        errorMessage = localErrorMessage;
                    }
                }
                else
                {
                    // The file was found locally and may not be overwritten
                    errorMessage = string.Format(
                        CultureInfo.CurrentCulture,
                        UpgradeResources.FailedToDownloadXTargetFileYAlreadyExists,
                        Path.GetFileName(sourceUri),
                        destinationFilePath);

                    Log.Add(Severity.Error, s_source, errorMessage);
                }
            }
            catch (IOException ex)
            {
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToDownloadXY,
                    Path.GetFileName(sourceUri),
                    ex.Message);

                Log.Add(Severity.Error, s_source, errorMessage);
            }
            catch (UnauthorizedAccessException ex)
            {
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToDownloadXY,
                    Path.GetFileName(sourceUri),
                    ex.Message);

                Log.Add(Severity.Error, s_source, errorMessage);
            }
            catch (WebException ex)
            {
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToDownloadXY,
                    Path.GetFileName(sourceUri),
                    ex.Message);

                Log.Add(Severity.Error, s_source, errorMessage);
            }
            catch (InvalidOperationException ex)
            {
                errorMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    UpgradeResources.FailedToDownloadXY,
                    Path.GetFileName(sourceUri),
                    ex.Message);

                Log.Add(Severity.Error, s_source, errorMessage);
            }

            return completed;
        }

        /// <summary>
        /// Try to download the XAML blob at <param name="sourceUri" />.
        /// </summary>
        /// <typeparam name="T">The type of object the XAML file is serialized from; the file may name only the types of its namespace.</typeparam>
        /// <param name="sourceUri">The <see cref="Uri"/> to fetch XAML contents from.</param>
        /// <param name="item">The downloaded item.</param>
        /// <returns>Whether or not the XAML contents were loaded successfully.</returns>
        public static bool TryDownloadXamlBlob<T>(string sourceUri, out T item)
            where T : class
        {
            var successful = false;
            item = null;

            try
            {
                // Ensure that the TLS 1.2 protocol is enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

                var request = WebRequest.Create(sourceUri);

                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    item = (T)AllowedTypesXamlReader.Load(stream, typeof(T).Assembly, type => type.Namespace == typeof(T).Namespace);
                    successful = true;
                }
            }
            catch (WebException ex)
            {
                if (((ex.Response as HttpWebResponse)?.StatusCode ?? HttpStatusCode.OK) == HttpStatusCode.NotFound)
                {
                    successful = true;
                    Log.Add(Severity.Warning, s_source, "Failed to download {0} ({1})", sourceUri, ex.Message);
                }
                else
                {
                    Log.Add(Severity.Error, s_source, "Failed to download {0} ({1})", sourceUri, ex.Message);
                }
            }
            catch (System.Security.SecurityException ex)
            {
                Log.Add(Severity.Error, s_source, "Failed to download {0} ({1})", sourceUri, ex.Message);
            }
            catch (System.Xml.XmlException ex)
            {
                Log.Add(Severity.Error, s_source, "Failed to decode content from {0} ({1})", sourceUri, ex.Message);
            }
            catch (XamlParseException ex)
            {
                Log.Add(Severity.Error, s_source, "Failed to decode content from {0} ({1})", sourceUri, ex.Message);
            }
            catch (InvalidCastException ex)
            {
                Log.Add(
                    Severity.Error,
                    s_source,
                    "Downloaded content from {0} was not of the expected type ({1})",
                    sourceUri,
                    ex.Message);
            }

            return successful;
        }
    }
}
