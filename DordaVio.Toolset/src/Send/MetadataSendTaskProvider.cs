using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Gathers the send tasks of every provider the metadata registered with
    /// <see cref="MetadataSendTaskProviderFactory"/>, in the order they were registered.
    /// </summary>
    public sealed class MetadataSendTaskProvider : MarshalByRefObject, ISendTaskProvider, IDisposable
    {
        private readonly ICollection<Func<ISendTaskProvider>> m_factoryFunctions;
        private readonly List<ISendTaskProvider> m_providers = new List<ISendTaskProvider>();

        internal MetadataSendTaskProvider(ICollection<Func<ISendTaskProvider>> factoryFunctions)
        {
            // Null when nothing was registered: the provider then gives no tasks.
            m_factoryFunctions = factoryFunctions;
        }

        public IEnumerable<ISendTask> GenerateSendTasks(SendTaskGenerationParameters parameters)
        {
            if (m_factoryFunctions == null)
                return Enumerable.Empty<ISendTask>();

            return m_factoryFunctions.Select(create => create())
                                     .Where(provider => provider != null)
                                     .Select(provider => { m_providers.Add(provider); return provider; })
                                     .SelectMany(provider => provider.GenerateSendTasks(parameters) ?? Enumerable.Empty<ISendTask>())
                                     .ToList();
        }

        /// <summary>
        /// Disposes the providers made for the send that need it.
        /// </summary>
        public void Dispose()
        {
            foreach (IDisposable provider in m_providers.OfType<IDisposable>())
            {
                provider.Dispose();
            }
            m_providers.Clear();
        }
    }
}
