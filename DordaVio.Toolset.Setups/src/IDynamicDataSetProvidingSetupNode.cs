using System.Collections.Generic;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Interface for setup nodes that can provide dynamic data sets
    /// </summary>
    public interface IDynamicDataSetProvidingSetupNode :  IStaticDataSetProvidingSetupNode
    {
        /// <summary>
        /// For this property to work require that it is static - else basing the updating on "has Setup" 
        /// results in the updating to throw exeptions when that state switched from false to true potentially more than once
        /// </summary>
        IEnumerable<IDynamicDataSetInfo> DynamicDataSets { get; }

        /// <summary>
        /// Populate the dynamic data sets
        /// </summary>
        /// <param name="store">the data set store</param>
        bool PopulateDynamicDataSets(IDataSetStore store);

        /// <summary>
        /// Cache sent flags from dynamic data sets
        /// </summary>
        void CacheSentValues();
        
        /// <summary>
        /// Restore sent flags from dynamic data sets
        /// </summary>
        void RestoreSentValues();
    }
}
