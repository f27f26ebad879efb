using System.Management;

namespace DordaVio.Toolset.RemovableStorage.Manager
{
    /// <summary>
    /// Extensions to the ManagementObject class
    /// </summary>
    internal static class ManagementObjectExtensions
    {
        /// <summary>
        /// Extension method for getting property values for a ManagementObject as a boolean (if the value can be parsed)
        /// </summary>
        /// <param name="managementObj"></param>
        /// <param name="name">The name of the property</param>
        /// <returns></returns>
        public static bool PropertyAsBool(this ManagementObject managementObj, string name)
        {
            bool value = false;
            try
            {
                // The indexer throws ManagementException for an unknown property name, which is
                // swallowed below and gives false.
                object obj = managementObj[name];
                if (obj != null)
                {
                    // Parses the text form, so only a value whose string is "True" or "False" (any
                    // case) counts; TryParse sets the value to false on failure.
                    if (!bool.TryParse(obj.ToString(), out value))
                    {
                        // A value of true is reached only when the property parsed as true.
                        value = false;
                    }
                }
            }
            catch (ManagementException)
            {
                // we expect ManagementObjectExceptions for various reasons but not
                // irrecoverable ones, so just swallow them
            }
            return value;
        }

        /// <summary>
        /// Extension method for getting property values for a ManagementObject as a string
        /// </summary>
        /// <param name="managementObj"></param>
        /// <param name="name">The name of the property</param>
        /// <returns></returns>
        public static string PropertyAsString(this ManagementObject managementObj, string name)
        {
            // Never returns null: a missing, null or failing property gives the empty string, so
            // callers can call string methods on the result directly.
            string value = string.Empty;
            try
            {
                object obj = managementObj[name];
                if (obj != null)
                {
                    value = obj.ToString();
                }
            }
            catch (ManagementException)
            {
                // we expect ManagementObjectExceptions for various reasons but not
                // irrecoverable ones, so just swallow them
            }
            return value;
        }

        /// <summary>
        /// Extension method for getting property values for a ManagementObject as a uint (if the value can be parsed)
        /// </summary>
        /// <param name="managementObj"></param>
        /// <param name="name">The name of the property</param>
        /// <param name="value">uint output value</param>
        /// <returns>Boolean value indicating success</returns>
        public static bool TryGetPropertyAsUnsignedInt(this ManagementObject managementObj, string name, out uint value)
        {
            bool ok = false;
            // The out value is 0 on every failure path, which callers can take as "not known".
            value = 0;
            try
            {
                object obj = managementObj[name];
                if (obj != null)
                {
                    // Parsing the text form rejects negative or out-of-range values such as
                    // "4294967296" and returns false instead of wrapping.
                    ok = uint.TryParse(obj.ToString(), out value);
                }
            }
            catch (ManagementException)
            {
                // we expect ManagementObjectExceptions for various reasons but not
                // irrecoverable ones, so just swallow them
            }
            // True only when the property existed, was non-null and parsed as a uint.
            return ok;
        }
    }
}
