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

		public double MinWidth { get; set; }

		public double MinHeight { get; set; }

		public Thickness Margin { get; set; }

		public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;

		public object Tag { get; set; }

		public string Name { get; set; } = string.Empty;

		public bool IsLoaded { get; private set; }

		public event DependencyPropertyChangedEventHandler DataContextChanged;

		public event RoutedEventHandler Loaded;

		public event RoutedEventHandler Unloaded;

		/// <summary>Nothing is drawn, so no binding is made (and none is returned).</summary>
		public Data.BindingExpressionBase SetBinding(DependencyProperty dp, Data.BindingBase binding)
		{
			return null;
		}

		/// <summary>The element is laid out and shown (a window, once it is open).</summary>
		internal void OnLoaded()
		{
			IsLoaded = true;
			Loaded?.Invoke(this, new RoutedEventArgs());
		}
	}
}
