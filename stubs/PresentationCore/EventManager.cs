// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering, so no event is routed.

namespace System.Windows
{
	public static class EventManager
	{
		public static RoutedEvent RegisterRoutedEvent(string name, RoutingStrategy routingStrategy, Type handlerType, Type ownerType)
		{
			return new RoutedEvent();
		}
	}
}
