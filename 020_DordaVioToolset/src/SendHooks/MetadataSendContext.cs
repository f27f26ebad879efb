using System;

namespace DordaVio.Toolset.SendHooks
{
    /// <summary>
    /// The base of the send contexts a metadata registers with
    /// <see cref="MetadataSendContextFactory.Register"/>, through which it takes part in a send
    /// to a device.
    /// </summary>
    public abstract class MetadataSendContext : MarshalByRefObject
    {
    }
}
