using System;
using System.Diagnostics;
using System.Runtime.Remoting.Lifetime;

namespace DordaVio.Toolset
{
    /// <summary>
    /// A class that configures the lifetime parameters of the most frequently occurring objects.
    /// </summary>
    public static class LifetimeServicesConfiguration
    {
        /// <summary>
        /// Tightens the lifetime services parameters for us by switching to faster garbage collection of objects. 
        /// Useful for development, though it may see a little gratuitous in a normal environment.
        /// </summary>
        [Conditional("DEBUG")]
        public static void TightenLifetimeServicesParametersForThisAppDomain()
        {
            // Skipped when a debugger is attached, so objects are not released while paused at a
            // breakpoint. Calls are compiled out entirely unless DEBUG is defined.
            if (!Debugger.IsAttached)
            {
                // These are process-wide lifetime settings that apply to leases created after this
                // call; a remote object that receives no calls for about 5 seconds can be
                // released.
                LifetimeServices.LeaseManagerPollTime = TimeSpan.FromSeconds(5);
                LifetimeServices.LeaseTime = TimeSpan.FromSeconds(5);
                LifetimeServices.RenewOnCallTime = TimeSpan.FromMilliseconds(200);
                LifetimeServices.SponsorshipTimeout = TimeSpan.FromSeconds(10);
            }
        }
    }
}
