namespace Qualefen.UI.Exceptions
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// The error reporter of an application: once created, it reports every exception left unhandled in the
    /// application domains it watches in a window that carries the application's title and banner, from which the
    /// details can be copied.
    /// </summary>
    public sealed class ApplicationExceptionHelper : IDisposable
    {
        private readonly List<AppDomain> m_domains = new List<AppDomain>();
        private readonly object m_lock = new object();

        private ApplicationExceptionHelper(string applicationTitle, ImageSource banner)
        {
            ApplicationTitle = applicationTitle;
            Banner = banner;
        }

        /// <summary>
        /// Gets the reporter created by <see cref="Create"/>, or null when there is none.
        /// </summary>
        public static ApplicationExceptionHelper Instance { get; private set; }

        /// <summary>
        /// Gets the title shown on reports.
        /// </summary>
        public string ApplicationTitle { get; }

        /// <summary>
        /// Gets the banner shown on reports.
        /// </summary>
        public ImageSource Banner { get; }

        /// <summary>
        /// Creates the reporter of the application and has it watch the current application domain.
        /// </summary>
        /// <exception cref="InvalidOperationException">A reporter exists already.</exception>
        public static ApplicationExceptionHelper Create(string applicationTitle, ImageSource banner)
        {
            if (Instance != null)
            {
                throw new InvalidOperationException("The application exception helper has been created already.");
            }

            Instance = new ApplicationExceptionHelper(applicationTitle, banner);
            Instance.HandleDomain(AppDomain.CurrentDomain);
            return Instance;
        }

        /// <summary>
        /// Reports the exceptions left unhandled in <paramref name="domain"/>; a domain is watched once.
        /// </summary>
        public void HandleDomain(AppDomain domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException(nameof(domain));
            }

            lock (m_lock)
            {
                if (!m_domains.Contains(domain))
                {
                    domain.UnhandledException += Domain_UnhandledException;
                    m_domains.Add(domain);
                }
            }
        }

        /// <summary>
        /// Shows the report of <paramref name="exception"/>, on a thread of its own so that any thread can report.
        /// </summary>
        public void Report(Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            var thread = new Thread(() => ShowReport(exception)) { Name = "Exception report" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        /// <summary>
        /// Stops watching every domain; <see cref="Instance"/> is cleared.
        /// </summary>
        public void Dispose()
        {
            lock (m_lock)
            {
                foreach (AppDomain domain in m_domains)
                {
                    try
                    {
                        domain.UnhandledException -= Domain_UnhandledException;
                    }
                    catch (AppDomainUnloadedException)
                    {
                        // The domain is gone, and with it its handlers.
                    }
                }

                m_domains.Clear();
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Domain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Report(e.ExceptionObject as Exception);
        }

        private void ShowReport(Exception exception)
        {
            var details = exception.ToString();
            var window = new Window
            {
                Title = ApplicationTitle,
                Width = 600,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true,
            };

            var panel = new DockPanel { Margin = new Thickness(8) };
            if (Banner != null)
            {
                var banner = new Image { Source = Banner, Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left };
                DockPanel.SetDock(banner, Dock.Top);
                panel.Children.Add(banner);
            }

            var message = new TextBlock
            {
                Text = string.Format("{0} has met an error it could not handle:{1}{2}", ApplicationTitle, Environment.NewLine, exception.Message),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8),
            };
            DockPanel.SetDock(message, Dock.Top);
            panel.Children.Add(message);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            var copy = new Button { Content = "Copy Details", MinWidth = 90, Margin = new Thickness(4, 0, 0, 0) };
            copy.Click += (s, e) => Clipboard.SetText(details);
            var close = new Button { Content = "Close", MinWidth = 90, Margin = new Thickness(4, 0, 0, 0), IsCancel = true, IsDefault = true };
            close.Click += (s, e) => window.Close();
            buttons.Children.Add(copy);
            buttons.Children.Add(close);
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);

            panel.Children.Add(new TextBox
            {
                Text = details,
                IsReadOnly = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            });

            window.Content = panel;
            window.ShowDialog();
        }
    }
}
