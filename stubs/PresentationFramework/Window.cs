// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Threading;

namespace System.Windows
{
	/// <summary>
	/// A window that is never drawn. ShowDialog runs the dispatcher, as the real modal loop does, until the window is
	/// closed (by its own code, e.g. when the work it shows ends). It is listed by the application while open.
	/// </summary>
	public class Window : ContentControl
	{
		private DispatcherFrame m_dialogFrame;

		public Window()
		{
			Application.Current?.Windows.Add(this);
		}

		public string Title { get; set; }

		public Window Owner { get; set; }

		public bool? DialogResult { get; set; }

		public WindowState WindowState { get; set; }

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
		}

		protected virtual void OnClosing(CancelEventArgs e)
		{
			Closing?.Invoke(this, e);
		}
	}
}
