/*
 * Carries a version query response to RetrievedVersions handlers; a null Response means no version
 * data arrived.
 */
using System;

using DordaVio.CalTool.EthernetCodeLoader.Ethernet.Response;

using Qualefen.Chp.Communication.OSMessages;

namespace DordaVio.CalTool.EthernetCodeLoader.Device
{
	internal class RetrievedVersionEventArgs : EventArgs
	{
		public RetrievedVersionEventArgs(GetVersionResponseMessage response)
		{
			this.Response = response;
		}

		public GetVersionResponseMessage Response { get; }
	}
}
