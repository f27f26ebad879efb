using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Net;
using System.Windows;
using DordaVio.Diagnostics;
using static DordaVio.Diagnostics.Log;

namespace DordaVio.CalTool.EthernetCodeLoader
{
    /// <summary>
    /// <para>Interaction logic for App.xaml.</para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// Code Loader application.
    /// This is a simple WPF app that handles the command line arguments passed from CalEng then dishes it out to a Connection Service that handles the UI.
    /// The Connection Service is dumped in the console so that it can easily be replaced.  The command line for example is ultimately supplied by the
    /// CalEng application manager which is geared towards targeting files.
    /// </para>
    /// </remarks>
    public class App : Application
    {
        private XmlLogWriter m_logWriter;
        private EthernetConnectionService m_connectionService;
        private const string s_source = "Application";

        public App()
        {
            Start();

            Add(Severity.NormalActivity, s_source, "Application starting.");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (ValidateCommandLine(e.Args, out string pipeName, out string ecuDeviceName, out IPAddress ecuIpAddress, out string chpDeviceName, out IPAddress chpIpAddress))
            {
                // Only initialise the ECU Journal accessor if we must to allow the console mode testing.
                if (!string.IsNullOrEmpty(pipeName))
                {
                    JournalAccessor.Instance.Initialise(pipeName);

                    Add(Severity.Informational, s_source, "Ethernet Code Loader started. ECU Device Name: {0}, ECU IP Address {1}, CHP Device Name {2}, CHP IP Address: {3}",
                        ecuDeviceName, ecuIpAddress, chpDeviceName, chpIpAddress);
                }

                // Set up the Connection Service, which is the core logic component of the application
                m_connectionService = new EthernetConnectionService(ecuDeviceName, ecuIpAddress, chpDeviceName, chpIpAddress);
                m_connectionService.OnDisconnect += this.m_connectionService_OnDisconnect;
                m_connectionService.Initialise();
            }
            else
            {
                Shutdown(-1);
            }
        }

        private void m_connectionService_OnDisconnect(object sender, EventArgs e)
        {
            // once we have disconnected shutdown the application
            m_connectionService.OnDisconnect -= this.m_connectionService_OnDisconnect;
            m_connectionService.Dispose();
            m_connectionService = null;

            Shutdown(0);
        }

        private bool ValidateCommandLine(string[] args, out string pipeName, out string ecuDeviceName, out IPAddress ecuIpAddress, out string chpDeviceName, out IPAddress chpIpAddress)
        {
            bool isValid = true;

            pipeName = null;
            ecuDeviceName = null;
            ecuIpAddress = null;
            chpDeviceName = null;
            chpIpAddress = null;

            if (args.Length == 5)
            {
                pipeName = args[0];

                // allow the pipe to be NULL -- to enable non-ECU journal based testing of the Code Loader
                if (pipeName != null)
                {
                    ecuDeviceName = args[1];
                    if (!string.IsNullOrEmpty(ecuDeviceName))
                    {
                        string ecuIPAddressString = args[2];
                        if (!string.IsNullOrEmpty(ecuIPAddressString))
                        {
                            if (IPAddress.TryParse(ecuIPAddressString, out ecuIpAddress))
                            {
                                chpDeviceName = args[3];
                                if (!string.IsNullOrEmpty(chpDeviceName))
                                {
                                    string chpIPAddressString = args[4];
                                    if (!string.IsNullOrEmpty(chpIPAddressString))
                                    {
                                        if (!IPAddress.TryParse(chpIPAddressString, out chpIpAddress))
                                        {
                                            isValid = false;
                                            Add(Severity.NormalActivity, s_source, "Invalid CHP IP Address supplied: {0}", chpIPAddressString);
                                        }
                                    }
                                    else
                                    {
                                        isValid = false;
                                        Add(Severity.NormalActivity, s_source, "No CHP IP Address supplied");
                                    }
                                }
                                else
                                {
                                    isValid = false;
                                    Add(Severity.NormalActivity, s_source, "No CHP device name supplied");
                                }
                            }
                            else
                            {
                                isValid = false;
                                Add(Severity.NormalActivity, s_source, "Invalid ECU IP Address supplied: {0}", ecuIPAddressString);
                            }
                        }
                        else
                        {
                            isValid = false;
                            Add(Severity.NormalActivity, s_source, "No ECU device IP Address supplied");
                        }
                    }
                    else
                    {
                        isValid = false;
                        Add(Severity.NormalActivity, s_source, "No ECU device name supplied");
                    }
                }
                else
                {
                    isValid = false;
                    Add(Severity.NormalActivity, s_source, "No pipe name supplied");
                }
            }
            else
            {
                isValid = false;
                Add(Severity.NormalActivity, s_source, "Incorrect number of arguments: {0}", args.Length);
            }

            return isValid;
        }
        protected override void OnExit(ExitEventArgs e)
        {
            Add(Severity.Informational, s_source, "Closing Ethernet Code Loader");

            End();

            if (m_logWriter != null)
            {
                m_logWriter.Dispose();
                m_logWriter = null;
            }

            JournalAccessor.Instance.Dispose();

            base.OnExit(e);
        }

        // This is a generated method for bootstrapping the app
        [STAThread]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0"),
        DebuggerNonUserCode]
        public static void Main()
        {
            App app = new App();
            app.Run();
        }
    }
}
