// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Threading;

namespace System.Windows
{
	/// <summary>
	/// A window that is never drawn. ShowDialog runs the dispatcher, as the real modal loop does, until the window is
	/// closed (by its own code, e.g. when the work it shows ends, or by setting its DialogResult). Once shown, it is
	/// loaded as the dispatcher gets to it. It is listed by the application while open; the first one made is the
	/// application's main window.
	/// </summary>
	public class Window : ContentControl
	{
		private DispatcherFrame m_dialogFrame;
		private bool? m_dialogResult;

		public Window()
		{
			Application.Current?.Windows.Add(this);
			if (Application.Current != null && Application.Current.MainWindow == null)
				Application.Current.MainWindow = this;
		}

		public string Title { get; set; }

		public Window Owner { get; set; }

		public bool? DialogResult
		{
			get { return m_dialogResult; }
			set
			{
				m_dialogResult = value;
				if (m_dialogFrame != null)
					Close();
			}
		}

		public WindowState WindowState { get; set; }

		public SizeToContent SizeToContent { get; set; }

		public WindowStartupLocation WindowStartupLocation { get; set; }

		public ResizeMode ResizeMode { get; set; } = ResizeMode.CanResize;

		public bool ShowInTaskbar { get; set; } = true;

		public bool IsVisible { get; private set; }

		public event CancelEventHandler Closing;

		public event EventHandler Closed;

		public void Show()
		{
			Open();
		}

		public bool? ShowDialog()
		{
			Open();
			m_dialogFrame = new DispatcherFrame();
			Dispatcher.PushFrame(m_dialogFrame);
			return DialogResult;
		}

		public void Close()
		{
			var args = new CancelEventArgs();
			OnClosing(args);
			if (args.Cancel)
				return;

			IsVisible = false;
			Application.Current?.Windows.Remove(this);
			Closed?.Invoke(this, EventArgs.Empty);
			if (m_dialogFrame != null)
			{
				m_dialogFrame.Continue = false;
				m_dialogFrame = null;
			}
		}

		private void Open()
		{
			IsVisible = true;
			Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
			{
				if (IsVisible)
					OnLoaded();
			}));
		}

		protected virtual void OnClosing(CancelEventArgs e)
		{
			Closing?.Invoke(this, e);
		}
	}
}
