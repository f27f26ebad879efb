namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Definition of setup nodes that can provide static data sets
    /// </summary>
    public interface IStaticDataSetProvidingSetupNode : ISetupNode
    {
        /// <summary>
        /// Populate the static data sets
        /// </summary>
        /// <param name="store">the data set store</param>
        bool PopulateStaticDataSets(IDataSetStore store);

        /// <summary>
        /// Final call to populate the static data sets - return true if the data has been modified
        /// </summary>
        bool FinalizeStaticDataSets();
    }
}
