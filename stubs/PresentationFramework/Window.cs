// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

using System.ComponentModel;
using System.Windows.Threading;

namespace System.Windows
{
	/// <summary>
	/// A window that is never drawn: it is listed by the application while open, and ShowDialog runs the dispatcher
	/// until it is closed, as a modal window does.
	/// </summary>
	public class Window : FrameworkElement
	{
		private DispatcherFrame m_modalFrame;

		public Window()
		{
			Application.Current?.Windows.Add(this);
		}

		public event CancelEventHandler Closing;

		public event EventHandler Closed;

		public Window Owner { get; set; }

		public string Title { get; set; }

		public WindowState WindowState { get; set; }

		public bool? DialogResult { get; set; }

		public void Show()
		{
		}

		public bool? ShowDialog()
		{
			m_modalFrame = new DispatcherFrame();
			Dispatcher.PushFrame(m_modalFrame);
			return DialogResult;
		}

		public void Close()
		{
			var e = new CancelEventArgs();
			OnClosing(e);
			if (!e.Cancel)
			{
				Application.Current?.Windows.Remove(this);
				if (m_modalFrame != null)
				{
					m_modalFrame.Continue = false;
				}
				Closed?.Invoke(this, EventArgs.Empty);
			}
		}

		protected virtual void OnClosing(CancelEventArgs e)
		{
			Closing?.Invoke(this, e);
		}
	}
}
