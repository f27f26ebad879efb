// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public class FrameworkElement : UIElement
	{
		public static readonly DependencyProperty DefaultStyleKeyProperty =
			DependencyProperty.Register("DefaultStyleKey", typeof(object), typeof(FrameworkElement), new FrameworkPropertyMetadata(null));

		private object m_dataContext;

		public object DataContext
		{
			get { return m_dataContext; }
			set
			{
				object old = m_dataContext;
				m_dataContext = value;
				if (!Equals(old, value))
					DataContextChanged?.Invoke(this, new DependencyPropertyChangedEventArgs());
			}
		}

		public double Width { get; set; } = double.NaN;

		public double Height { get; set; } = double.NaN;

		public object Tag { get; set; }

		public string Name { get; set; } = string.Empty;

		public event DependencyPropertyChangedEventHandler DataContextChanged;

		public event RoutedEventHandler Loaded;

		public event RoutedEventHandler Unloaded;
	}
}
