// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public class DockPanel : Panel
	{
		public static readonly DependencyProperty DockProperty =
			DependencyProperty.RegisterAttached("Dock", typeof(Dock), typeof(DockPanel), new FrameworkPropertyMetadata(Dock.Left));

		public static void SetDock(UIElement element, Dock dock)
		{
			if (element == null)
				throw new ArgumentNullException(nameof(element));

			element.SetValue(DockProperty, dock);
		}
	}
}
