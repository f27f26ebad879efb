namespace DordaVio.Toolset.Shell
{
    using Diagnostics;    
    using Qualefen.UI.Exceptions;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using Application = System.Windows.Application;
    using Microsoft.VisualBasic.ApplicationServices;

    public static class EntryPoint
    {
        /// <summary>
        /// The source
        /// </summary>
        private const string s_source = "EntryPoint";

        /// <summary>
        /// Main entry point for the application.
        /// </summary>
        /// <param name="args">The command-line arguments provided at startup.</param>
        [STAThread]
        [LoaderOptimization(LoaderOptimization.MultiDomain)]
        private static void Main(string[] args)
        {
            // The config is checked and upgraded before arguments are read, so a broken user
            // config is removed before anything reads settings.
            var runToolset = VerifyAndUpgradeConfigFile();

            // Unknown arguments are ignored. When both rendering switches are given, the later one
            // wins. "/?" still lets the other switches be read but stops the launch.
            foreach (var arg in args)
            {
                switch (arg)
                {
                    case "/?":
                        var executable = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
                        var applicationName = System.Windows.Forms.Application.ProductName;

                        runToolset = false;
                        MessageBox.Show(
                            $"Available command line options:\n\n{executable} [/?] [/UseSoftwareRendering|/UseHardwareRendering]\n\n/?\t\t\tShow this help message.\n/UseSoftwareRendering\tForce Toolset to use software rendering.\n/UseHardwareRendering\tForce Toolset to use hardware rendering\n\t\t\t(if available).",
                            string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} - Command line options", applicationName));

                        break;
                    
                    case "/UseSoftwareRendering":
                        RenderModeManager.WindowRenderModeForThisSession = System.Windows.Interop.RenderMode.SoftwareOnly;
                        break;

                    case "/UseHardwareRendering":
                        RenderModeManager.WindowRenderModeForThisSession = System.Windows.Interop.RenderMode.Default;
                        break;
                }
            }

            if (!runToolset)
            {
                return;
            }

            // With a debugger attached, the global handlers and error reporting are left off so
            // exceptions reach the debugger.
            var enableExceptionHandling = !Debugger.IsAttached;

            if (enableExceptionHandling)
            {
                HookInHandleKnownIssueExceptionHandlers();
            }

            try
            {
                if (enableExceptionHandling)
                {
                    var imagePath = "Resources/Images/ErrorBanner.bmp";
                    var banner = MetadataSpecificApp.LoadImage(typeof(App).Assembly, imagePath);
                    ApplicationExceptionHelper.Create(ApplicationDetails.FullApplicationTitle, banner);
                }

                // A second launch ends in CantStartSingleInstanceException, which is swallowed so
                // that process exits quietly.
                var manager = new SingleInstanceManager();
                manager.Run(args);
            }
            catch (CantStartSingleInstanceException)
            {
            }
            finally
            {
                // Disposed in finally whether Run returns or throws; the null check covers the
                // debugger case, where the helper is never created.
                ApplicationExceptionHelper.Instance?.Dispose();
            }

            if (enableExceptionHandling)
            {
                UnhookHandleKnownIssueExceptionHandlers();
            }
        }

        /// <summary>
        /// Hooks the in handle known issue exception handlers.
        /// </summary>
        private static void HookInHandleKnownIssueExceptionHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Windows.Forms.Application.ThreadException += Application_ThreadException;
            SafeThread.ThreadException += SafeThread_ThreadException;
        }

        /// <summary>
        /// Unhooks the handle known issue exception handlers.
        /// </summary>
        private static void UnhookHandleKnownIssueExceptionHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            System.Windows.Forms.Application.ThreadException -= Application_ThreadException;
            SafeThread.ThreadException -= SafeThread_ThreadException;
        }

        /// <summary>
        /// Handles the ThreadException event of the SafeThread control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ThreadExceptionEventArgs" /> instance containing the event data.</param>
        private static void SafeThread_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // RenderModeManager has the list of known issues which a silently retried without software acceleration.
            RenderModeManager.HandleKnownIssueException(e.Exception);
        }

        /// <summary>
        /// Handles the ThreadException event of the Win Forms Application.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ThreadExceptionEventArgs" /> instance containing the event data.</param>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // RenderModeManager has the list of known issues which a silently retried without software acceleration.
            RenderModeManager.HandleKnownIssueException(e.Exception);
        }

        /// <summary>
        /// Handles the UnhandledException event of the CurrentDomain control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="UnhandledExceptionEventArgs" /> instance containing the event data.</param>
        private static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // The handler logs the exception after giving RenderModeManager a chance at it; it
            // does not stop the process from ending.
            var ex = (System.Exception)e.ExceptionObject;
            
            // RenderModeManager has the list of known issues which a silently retried without software acceleration.
            RenderModeManager.HandleKnownIssueException(ex);

            Log.Add(s_source, ex);
        }

        /// <summary>
        /// Verifies the and upgrade config file.
        /// </summary>
        private static bool VerifyAndUpgradeConfigFile()
        {
            var runToolset = false;

            try
            {
                // Opening the per-user config forces it to be parsed, so a corrupt user.config
                // shows up here rather than later.
                System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal);
                runToolset = true;
            }
            catch (System.Configuration.ConfigurationException ex)
            {
                string filename = GetConfigFileName(ex);

                // Only errors that name a file are handled. That file is deleted and the app goes
                // on with defaults; any other config error is rethrown and stops startup.
                if (!string.IsNullOrEmpty(filename))
                {
                    // Delete the user.config file and warn the user to inform them why
                    File.Delete(filename);

                    MessageBox.Show(
                        Properties.Resources.ConfigFileError,
                        System.Windows.Forms.Application.ProductName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    runToolset = true;
                }
                else
                {
                    // User.config wasn't the issue so can't handle it
                    throw;
                }
            }

            var settings = Properties.Settings.Default;

            // UpgradeRequired is set in a new build's fresh settings, so the upgrade runs once per
            // build, after which the flag is cleared and saved.
            if (settings.UpgradeRequired)
            {
                try
                {
                    settings.Upgrade();
                }
                catch (System.Configuration.ConfigurationException)
                {
                    // There was nothing to upgrade.
                }

                settings.UpgradeRequired = false;
                settings.Save();
            }

            return runToolset;
        }

        /// <summary>
        /// Gets the name of the config file for the specified config exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>
        /// The configuration file name or null if the exception isn't relevant.
        /// </returns>
        private static string GetConfigFileName(System.Configuration.ConfigurationException exception)
        {
            string filename = null;

            if (exception != null)
            {
                filename = exception.Filename;

                if (string.IsNullOrEmpty(filename))
                {
                    // The file name can be on a nested ConfigurationException, so the chain is
                    // walked until one has a name. It returns null when no link has one.
                    filename = GetConfigFileName(exception.InnerException as System.Configuration.ConfigurationException);
                }
            }

            return filename;
        }
    }
}
