namespace DordaVio.Toolset.Setups.Channels
{
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using DordaVio.Toolset.Setups.ViewModels;

    /// <summary>
    /// LookupTable input to a math calucation.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LookupTableMathInputDataCollection : MathInputDataCollection<LookupTableMathInputData>
    {
        #region +  Constructors  +

        /// <summary>
        /// Initializes a new instance of the LookupTableMathInputDataCollection class.
        /// </summary>
        /// <param name="onCollectionChanged">The method to invoke when the collection changes.</param>
        internal LookupTableMathInputDataCollection(Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
            : base(onCollectionChanged)
        {
        }

        #endregion

        #region +  Methods  +

        /// <summary>
        /// The child name is the referenced lookup table's key name. Both the item and its
        /// LookupTable key must not be null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Guaranteed to be not null.")]
        protected override string GetChildName(LookupTableMathInputData item)
        {
            return item.LookupTable.Name;
        }

        /// <summary>
        /// This uses the parameterless constructor, which sets no lookup table key, so GetChildName
        /// cannot name the item until it has one.
        /// </summary>
        protected override LookupTableMathInputData CreateItem()
        {
            return new LookupTableMathInputData();
        }

        #endregion
    }
}
