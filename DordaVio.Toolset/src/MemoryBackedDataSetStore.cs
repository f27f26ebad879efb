namespace DordaVio.Toolset
{
    /// <summary>
    /// A user-facing class using which a ECU data store can be created and opened, data-sets
    /// added and removed.
    /// </summary>
    public class MemoryBackedDataSetStore : DataSetStore
    {
        /// <summary>
        /// Initialize a new instance of the MemoryBackedDataSetStore class.
        /// </summary>
        public MemoryBackedDataSetStore()
            : this(string.Empty)
        {
        }

        //******************************************************************
        #region Internal

        /// <summary>
        /// System use only.
        /// </summary>
        internal MemoryBackedDataSetStore(string name)
            : base(name, false)
        {
            // The in-memory store supplies its own data-set and child-store collections; the base
            // constructor is called with false here, where the read-only store passes true.
            this.DataSets = new MemoryBackedDataSetCollection();
            Stores = new MemoryBackedDataSetStoreCollection();
        }

        #endregion Internal
    }
}
