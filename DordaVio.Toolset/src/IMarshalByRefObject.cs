using System.Runtime.Remoting.Lifetime;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Marks an object that may be reached through a remoting proxy from another AppDomain, so a
    /// holder can sponsor its lease while it keeps using it.
    /// </summary>
    public interface IMarshalByRefObject
    {
        /// <summary>
        /// Gets the object's lifetime lease, or null when it has none (an object that is not
        /// remoted, or one whose lifetime is unlimited).
        /// </summary>
        ILease GetLifetimeServiceAsILease();
    }
}
