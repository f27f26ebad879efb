// A stand-in for WPF's PresentationCore under Mono (see the project file): no rendering.

namespace System.Windows
{
	public enum RoutingStrategy
	{
		Bubble = 1
	}
}
