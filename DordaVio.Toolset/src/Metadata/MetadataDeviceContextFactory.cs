/*
 * Builds device contexts from a creation function that is registered once in a static field.
 * CreateContext checks its arguments, gets a factory instance for the key from the metadata cache,
 * and calls CreateMetadataDeviceContext on it. Because the class derives from MarshalByRefObject,
 * an instance that lives in another application domain runs that call there. The call then uses
 * the function registered in that domain.
 */
using System;
using System.IO;
using System.Security.Policy;

namespace DordaVio.Toolset.Metadata
{
    public class MetadataDeviceContextFactory : MarshalByRefObject
    {
        /// <summary>
        /// Static fields are held per application domain. This one stays null until Register runs,
        /// and a second Register call throws instead of replacing it.
        /// </summary>
        private static Func<MetadataDeviceContextParameters, IDevice, MetadataDeviceContext> s_creator;

        public static void Register(Func<MetadataDeviceContextParameters, IDevice, MetadataDeviceContext> creator)
        {
            if (creator == null)
                throw new ArgumentNullException(nameof(creator));

            if (s_creator != null)
                throw new InvalidOperationException("A creation function has already been registered");

            s_creator = creator;
        }

        public static IMetadataDeviceContext CreateContext(MetadataKey key, MetadataDeviceContextParameters parameters, IDevice parent, MetadataCache metadataCache, Stream pcPrivateStream)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));

            if (parent == null)
                throw new ArgumentNullException(nameof(parent));

            if (metadataCache == null)
                throw new ArgumentNullException(nameof(metadataCache));

            if (pcPrivateStream == null)
                throw new ArgumentNullException(nameof(pcPrivateStream));

            var remoteTask = metadataCache.CreateInstanceAndUnwrap<MetadataDeviceContextFactory>(key);
            var result = remoteTask.CreateMetadataDeviceContext(parameters, parent, pcPrivateStream);
            return result;
        }

        public IMetadataDeviceContext CreateMetadataDeviceContext(MetadataDeviceContextParameters parameters, IDevice parent, Stream pcPrivateSteam)
        {
            MetadataDeviceContext result = null;
            // With no registered function, or when the private store cannot be configured, the
            // caller gets null rather than an exception.
            if (s_creator != null)
            {
                result = s_creator(parameters, parent);
                // This is assigned after the creator returns, so it overrides any parameters the
                // creator set on the context.
                result.Parameters = parameters;
                if (!result.ConfigurePCPrivateStore(pcPrivateSteam))
                {
                    // The context is disposed before it is dropped, so a half-configured context
                    // is not left open.
                    result.Dispose();
                    result = null;
                }
            }

            return result;
        }
    }
}
