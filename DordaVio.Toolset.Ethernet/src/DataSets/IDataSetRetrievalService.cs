/*
 * Lets callers fetch a named data set, optionally from a named device, receiving the state, a
 * stream and a flag through a single callback.
 */
using DordaVio.Toolset.Ethernet.States;
using System.IO;


namespace DordaVio.Toolset.Ethernet.DataSets
{
	/// <summary>
	/// Defines the DataSet retrieval, comprising a synchronous API.
	/// </summary>
	public interface IDataSetRetrievalService : System.IDisposable
	{
		void RetrieveDataSet(string name, System.Action<RetrievingDataSetState, Stream, bool> callback);
		void RetrieveDataSet(string name, System.Action<RetrievingDataSetState, Stream, bool> callback, string deviceName);
	}
}
