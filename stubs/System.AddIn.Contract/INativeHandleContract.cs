// A stand-in for the .NET Framework's System.AddIn.Contract under Mono (see the project file).

namespace System.AddIn.Contract
{
	public interface INativeHandleContract : IContract
	{
		IntPtr GetHandle();
	}
}
