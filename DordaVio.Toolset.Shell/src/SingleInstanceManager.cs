namespace DordaVio.Toolset.Shell
{
    using Microsoft.VisualBasic.ApplicationServices;

    /// <summary>
    /// Keeps the Toolset to one instance: the first launch creates and runs <see cref="App"/>; a later launch hands
    /// its command line to the running instance (which opens any setup file it names) and ends.
    /// </summary>
    internal sealed class SingleInstanceManager : WindowsFormsApplicationBase
    {
        private App m_app;

        public SingleInstanceManager()
        {
            IsSingleInstance = true;
        }

        /// <summary>
        /// Runs the application on the first launch; returning false leaves the Windows Forms message loop unstarted.
        /// </summary>
        protected override bool OnStartup(StartupEventArgs eventArgs)
        {
            m_app = new App();
            m_app.Run();
            return false;
        }

        /// <summary>
        /// Passes the command line of a later launch to the running application.
        /// </summary>
        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            base.OnStartupNextInstance(eventArgs);
            m_app?.Dispatcher.Invoke(() => m_app.Activate(eventArgs.CommandLine));
        }
    }
}
