// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows
{
	public class ResourceReferenceKeyNotFoundException : InvalidOperationException
	{
		public ResourceReferenceKeyNotFoundException(string message, object resourceKey)
			: base(message)
		{
			Key = resourceKey;
		}

		public object Key { get; }
	}
}
