using System;
using System.Runtime.Remoting.Lifetime;

namespace DordaVio.Toolset.PropertyDatabases
{
    /// <summary>
    /// Provides access to <see cref="IChannelDatabase"/> objects that live in a different <see cref="AppDomain"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Creation of instances of this interface dynamicallye loads assemblies into the current <see cref="AppDomain"/>.
    /// These assemblies are prevented from ever unloading so long as this interface is referenced.
    /// </para>
    /// <para>
    /// Implementors should use the limited lease functions of <see cref="ISponsor"/> on all interfaces that ensure
    /// the assembly is not unloaded.
    /// </para>
    /// </remarks>
    /// <seealso cref="ISponsor"/>
    public interface IChannelDatabaseProxy : IChannelDatabase
    {
        /// <summary>
        /// Creates a scope to prevent network traffic being generated while the object is
        /// disposed.
        /// </summary>
        /// <returns>An <see cref="IDisposable"/> instance representing the local cache scope.</returns>
        IDisposable CreateLocalCacheScope();
    }
}
