namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Windows;

    /// <summary>
    /// A utility class to open the setup columns options.
    /// </summary>
    internal sealed class SetupsColumnOptionsDisplayer : ISetupsColumnOptionsDisplayer
    {
        private readonly Window m_ownerWindow;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupsColumnOptionsDisplayer"/> class.
        /// </summary>
        /// <param name="currentApplicationWrapper">The instance of the <see cref="ICurrentApplicationWrapper"/>.</param>
        public SetupsColumnOptionsDisplayer(ICurrentApplicationWrapper currentApplicationWrapper)
        {
            if (currentApplicationWrapper == null)
            {
                throw new ArgumentNullException(nameof(currentApplicationWrapper));
            }

            // The main window is read once, when this object is constructed, and every dialog
            // opened later uses it as its owner.
            m_ownerWindow = currentApplicationWrapper.MainWindow;
        }

        /// <inheritdoc />
        public bool ShowColumnOptions(ISetupsColumnOptionsViewModel viewModel)
        {
            return SetupsColumnOptionsWindow.Show(viewModel, m_ownerWindow);
        }
    }
}
