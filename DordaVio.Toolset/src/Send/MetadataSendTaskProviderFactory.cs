using System;
using System.Collections.Generic;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Creates MetadataSendTaskProviders fully configured for their intended purpose
    /// </summary>
    public sealed class MetadataSendTaskProviderFactory
    {
        /// <summary>
        /// Prevent this class from being constructed since it only contains static members
        /// </summary>
        private MetadataSendTaskProviderFactory()
        {
        }

        /// <summary>
        /// Registers a function to create a MetadataSendTaskProvider descendant which will be called when SendTaskProvider needs to generate a default
        /// send task provider.
        /// </summary>
        /// <param name="factoryFunction"></param>
        public static void Register(Func<ISendTaskProvider> factoryFunction)
        {
            if (factoryFunction == null)
            {
                throw new ArgumentNullException("factoryFunction");
            }

            // The list is created only on the first registration. Until then the field stays null
            // and CreateProvider passes null to the provider.
            if (s_sendTaskProviderFactoryFunctions == null)
            {
                s_sendTaskProviderFactoryFunctions = new List<Func<ISendTaskProvider>>();
            }

            // Duplicates are not filtered, so a function registered twice is kept twice.
            s_sendTaskProviderFactoryFunctions.Add(factoryFunction);
        }

        #region Public Static Methods

        public static MetadataSendTaskProvider CreateProvider()
        {
            // Every provider receives this same shared collection instance.
            return new MetadataSendTaskProvider(s_sendTaskProviderFactoryFunctions);
        }

        #endregion Public Static Methods

        /// <summary>
        /// List of functions which will create MetadataSendTaskProvider-based objects fully configured and ready to generate send tasks
        /// </summary>
        private static ICollection<Func<ISendTaskProvider>> s_sendTaskProviderFactoryFunctions;
    }
}
