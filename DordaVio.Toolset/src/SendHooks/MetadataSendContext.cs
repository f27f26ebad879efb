using System;
using System.Collections.Generic;
using DordaVio.Toolset.Send;

namespace DordaVio.Toolset.SendHooks
{
    /// <summary>
    /// The base of the send contexts a metadata registers with
    /// <see cref="MetadataSendContextFactory.Register"/>, through which it takes part in a send
    /// to a device.
    /// </summary>
    public abstract class MetadataSendContext : MarshalByRefObject, ISendTaskProvider, IDisposable
    {
        /// <summary>
        /// Generates the send tasks the metadata adds to a send.
        /// </summary>
        public abstract IEnumerable<ISendTask> GenerateSendTasks(SendTaskGenerationParameters parameters);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
