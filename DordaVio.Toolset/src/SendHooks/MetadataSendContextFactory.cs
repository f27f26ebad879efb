using System;

namespace DordaVio.Toolset.SendHooks
{
    /// <summary>
    /// This derives from MarshalByRefObject, but all members are static, so the registration is per
    /// AppDomain and is not reached through a proxy.
    /// </summary>
    public sealed class MetadataSendContextFactory : MarshalByRefObject
    {
        /// <summary>
        /// Creation function
        /// </summary>
        private static Func<IDevice, MetadataSendContext> s_creator;

        /// <summary>
        /// Registers the specified creation function
        /// </summary>
        /// <param name="creator">Creation function</param>
        /// <exception cref="ArgumentNullException"><paramref name="creator"/> cannot be null</exception>
        /// <exception cref="InvalidOperationException">Only one creation function can be registered at a time</exception>
        public static void Register(Func<IDevice, MetadataSendContext> creator)
        {
            if (creator == null)
            {
                throw new ArgumentNullException(nameof(creator));
            }

            // Registration happens once per AppDomain with no unregister, and the check-then-set
            // sequence is not synchronised.
            if (s_creator != null)
            {
                throw new InvalidOperationException("A creation function has already been registered");
            }
            
            s_creator = creator;
        }

        /// <summary>
        /// Creates context if it's supported for the specified device. If that's not the
        /// case null is returned.
        /// </summary>
        /// <param name="device">Device to create context for</param>
        /// <returns>Created context or null if support is not enabled</returns>
        public static MetadataSendContext TryCreateContext(IDevice device)
        {
            if (device == null)
            {
                // A null device is refused even when no creator is registered.
                throw new ArgumentNullException(nameof(device));
            }
            
            MetadataSendContext result = null;

            if (s_creator != null)
            {
                // The creator may also return null; that is passed on unchanged as "not
                // supported".
                result = s_creator(device);
            }

            return result;
        }
    }
}
