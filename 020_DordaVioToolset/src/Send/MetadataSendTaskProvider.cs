using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Send
{
    /// <summary>
    /// Gathers the send tasks of every provider the metadata registered with
    /// <see cref="MetadataSendTaskProviderFactory"/>, in the order they were registered.
    /// </summary>
    public sealed class MetadataSendTaskProvider : MarshalByRefObject, ISendTaskProvider
    {
        private readonly ICollection<Func<ISendTaskProvider>> m_factoryFunctions;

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
                                     .SelectMany(provider => provider.GenerateSendTasks(parameters) ?? Enumerable.Empty<ISendTask>())
                                     .ToList();
        }
    }
}
