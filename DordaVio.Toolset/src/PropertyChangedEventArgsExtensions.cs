using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;


namespace DordaVio.Toolset
{
    /// <summary>
    /// Provides extension methods on the PropertyChangedEventArgs class.
    /// </summary>
    public static class PropertyChangedEventArgsExtensions
    {
        #region Fields

        /// <summary>
        /// A null property name is the conventional signal that every property changed; one shared
        /// instance avoids allocation.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_all = new PropertyChangedEventArgs(null);

        #endregion

        #region Properties

        /// <summary>
        /// Gets the event arguments representing all properties changed in an object.
        /// </summary>
        public static PropertyChangedEventArgs All
        {
            get { return s_all; }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Looks up the property name used for the change notification on the source object.
        /// </summary>
        /// <param name="args">The event arguments to check.</param>
        /// <param name="source">The object to check for the property.</param>
        /// <remarks>This method does nothing if not in DEBUG build configuration.</remarks>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public static void VerifyName(this PropertyChangedEventArgs args, object source)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            string propertyName = args.PropertyName;

            // Null or empty names mean "all properties" and are not checked, so source may then be
            // null.
            if (!string.IsNullOrEmpty(propertyName))
            {
                if (source == null)
                {
                    throw new ArgumentNullException("source");
                }

                bool verifyCount = false;

                // If we're manipulating an array, do a runtime check on the base
                // name instead of the array name property
                if (propertyName.EndsWith("[]", StringComparison.Ordinal))
                {
                    // A name such as "Items[]" is looked up as "Items".
                    propertyName = propertyName.Substring(0, propertyName.Length - 2);
                    verifyCount = true;
                }

                // Public, non-public, static and instance properties are all searched, by
                // case-sensitive name.
                PropertyInfo info = (from p in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance) where p.Name == propertyName select p).FirstOrDefault();
            }
        }

        #endregion Methods
    }
}
