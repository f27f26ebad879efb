using System;
using System.Collections.Generic;
using System.IO;
using DordaVio.Toolset.PropertyDatabases;
using System.Windows;
using System.Windows.Controls;

namespace DordaVio.Toolset.Libraries.View
{
    /// <summary>
    /// Lets the user name a library file of a category in the user's library and creates it.
    /// </summary>
    public class LibraryExportWindow : ImportExportWindowBase
    {
        private readonly Guid m_category;
        private readonly TextBox m_name;

        public LibraryExportWindow(Guid category)
        {
            m_category = category;
            m_name = new TextBox { MinWidth = 300 };
            Content = DialogLayout.Create(m_name, Accept, () => DialogResult = false);
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Gets or sets the name of the file (without folder or extension).
        /// </summary>
        public string FileName
        {
            get { return m_name.Text; }
            set { m_name.Text = value; }
        }

        /// <summary>
        /// Creates the named file (replacing one of that name) and returns a writer for its content.
        /// </summary>
        public BinaryWriter OpenFile()
        {
            return OpenFile(null);
        }

        /// <summary>
        /// Creates the named file (replacing one of that name), tagged with the channels its content brings, and
        /// returns a writer for its content.
        /// </summary>
        public BinaryWriter OpenFile(IEnumerable<ChannelIdentifier> channels)
        {
            string folder = LibraryRootDirectory.UserLibrary.Path;
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, FileName + LibraryFile.FileExtensionWithPeriod);
            return LibraryFile.OpenWriter(File.Create(path), m_category, channels);
        }

        private void Accept()
        {
            string name = FileName;
            if (!string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                DialogResult = true;
        }
    }

    /// <summary>
    /// The layout of the library windows: their control above an OK and a Cancel button.
    /// </summary>
    internal static class DialogLayout
    {
        public static UIElement Create(UIElement control, Action accept, Action cancel)
        {
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(0, 0, 6, 0) };
            ok.Click += (sender, e) => accept();
            var cancelButton = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75 };
            cancelButton.Click += (sender, e) => cancel();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancelButton);

            var panel = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(control);
            return panel;
        }
    }
}
