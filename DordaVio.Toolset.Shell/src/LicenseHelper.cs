using System.Threading;
using DordaVio.Toolset.Components;

namespace DordaVio.Toolset.Shell
{
    using Diagnostics;

    /// <summary>
    /// A helper class that allows us to do license related processing before the toolset is fully loaded.
    /// </summary>
    internal static class LicenseHelper
    {
        private const string s_source = "LicenseHelper";

        /// <summary>
        /// Loads the products.
        /// </summary>
        public static void LoadProducts()
        {
            // The lookup runs on a pool thread so startup is not held up; the caller returns
            // before loading finishes, and nothing here waits on it.
            ThreadPool.QueueUserWorkItem(
                _ =>
                {
                    Log.Add(Severity.Debug, s_source, "Loading license products");
                    ComponentManager.Instance.GetManufacturers();
                    Log.Add(Severity.Debug, s_source, "Loaded license products");
                });
        }
    }
}
