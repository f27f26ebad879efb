/*
 * Event data wrapping a version response message, which the constructor stores as given, with no
 * null check.
 */
using System;
using Qualefen.Chp.Communication.OSMessages;

namespace Qualefen.Chp.Communication
{
    public class RetrievedVersionEventArgs : EventArgs
    {
        public RetrievedVersionEventArgs(GetVersionResponseMessage response)
        {
            Response = response;
        }

        public GetVersionResponseMessage Response { get; private set; }
    }
}
