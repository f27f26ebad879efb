namespace DordaVio.Toolset.Setups.Channels
{
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using DordaVio.Toolset.Setups.Constants;
    using DordaVio.Toolset.Setups.ViewModels;

    /// <summary>
    /// Constant input to a math calucation.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]                           
    public sealed class ConstantMathInputDataCollection : MathInputDataCollection<ConstantMathInputData>
    {
        #region +  Constructors  +

        /// <summary>
        /// Initializes a new instance of the ConstantMathInputDataCollection class.
        /// </summary>
        /// <param name="onCollectionChanged">The method to invoke when the collection changes.</param>
        internal ConstantMathInputDataCollection(Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
            : base(onCollectionChanged)
        {
        }

        #endregion

        #region +  Methods  +

        /// <summary>
        /// The child name is the name of the item's constant. Both the item and its Constant are
        /// dereferenced, so neither may be null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Guaranteed to be not null.")]
        protected override string GetChildName(ConstantMathInputData item)
        {
            return item.Constant.Name;
        }

        /// <summary>
        /// New items come from the parameterless constructor, and this collection gives them no
        /// constant of its own.
        /// </summary>
        protected override ConstantMathInputData CreateItem()
        {
            return new ConstantMathInputData();
        }

        #endregion
    }
}
