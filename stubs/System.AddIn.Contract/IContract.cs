// A stand-in for the .NET Framework's System.AddIn.Contract under Mono (see the project file).

namespace System.AddIn.Contract
{
	public interface IContract
	{
		IContract QueryContract(string contractIdentifier);

		int GetRemoteHashCode();

		bool RemoteEquals(IContract contract);

		string RemoteToString();

		int AcquireLifetimeToken();

		void RevokeLifetimeToken(int token);
	}
}
