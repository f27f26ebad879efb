namespace DordaVio.Toolset.Setups.Channels
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using DordaVio.Toolset.Setups.ViewModels;

    /// <summary>
    /// A channel whose quantity cannot be changed.
    /// </summary>
    /// <description>
    /// You would use this class is there is only one quantity available.
    /// </description>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class FixedQuantityChannel : Channel
    {
        #region +  Fields  +

        /// <summary>
        /// Holds the current data format version.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// The minimum rate supported by a channel.
        /// </summary>
        private const int s_minRate = 1;
        #endregion

        #region +  Constructors  +

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="quantity">The fixed quantity of the channel.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(Quantity quantity, DataType dataType)
            : base(quantity, dataType)
        {}

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="userUnit">The units the channel data should be displayed in.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <exception cref="ArgumentException">The supplied user units are not available in the current user data set.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(string userUnit, DataType dataType)
            : base(userUnit, dataType)
        {}

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="quantity">The fixed quantity of the channel.</param>
        /// <param name="minRate">The minimum sample rate.</param>
        /// <param name="maxRate">The maximum sample rate.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <exception cref="ArgumentException">minRate is greater than maxRate.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(Quantity quantity, int minRate, int maxRate, DataType dataType)
            : base(quantity, minRate, maxRate, dataType)
        {}

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="userUnit">The units the channel data should be displayed in.</param>
        /// <param name="minRate">The minimum sample rate.</param>
        /// <param name="maxRate">The maximum sample rate.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <exception cref="ArgumentException">minRate is greater than maxRate.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(string userUnit, int minRate, int maxRate, DataType dataType)
            : base(userUnit, minRate, maxRate, dataType)
        {}

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="quantity">The fixed quantity of the channel.</param>
        /// <param name="rate">The sample rate.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <exception cref="ArgumentException">minRate is greater than maxRate.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(Quantity quantity, int rate, DataType dataType)
            : base(quantity, s_minRate, rate, dataType)
        {}

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="userUnit">The units the channel data should be displayed in.</param>
        /// <param name="rate">The sample rate.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <exception cref="ArgumentException">minRate is greater than maxRate.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(string userUnit, int rate, DataType dataType)
            : base(userUnit, s_minRate, rate, dataType)
        {}

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="quantity">The fixed quantity of the channel.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <param name="isDiagnostic">If true, the channel is not normally written to storage.</param>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(Quantity quantity, DataType dataType, bool isDiagnostic)
            : this(quantity, dataType)
        {
            // The flag is set after the chained constructor has finished, so it overrides whatever
            // diagnostic setting that constructor left.
            IsDiagnostic = isDiagnostic;
        }

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="userUnit">The units the channel data should be displayed in.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <param name="isDiagnostic">If true, the channel is not normally written to storage.</param>
        /// <exception cref="ArgumentException">The supplied user units are not available in the current user data set.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(string userUnit, DataType dataType, bool isDiagnostic)
            : this(userUnit, dataType)
        {
            // The flag is applied after the user-unit constructor has finished, so any failure in
            // that constructor happens before it is set.
            IsDiagnostic = isDiagnostic;
        }

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="quantity">The fixed quantity of the channel.</param>
        /// <param name="minRate">The minimum sample rate.</param>
        /// <param name="maxRate">The maximum sample rate.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <param name="isDiagnostic">If true, the channel is not normally written to storage.</param>
        /// <exception cref="ArgumentException">minRate is greater than maxRate.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(Quantity quantity, int minRate, int maxRate, DataType dataType, bool isDiagnostic)
            : this(quantity, minRate, maxRate, dataType)
        {
            // The flag is set after the minimum and maximum rates have been passed to the base, so
            // the rate range is fixed first.
            IsDiagnostic = isDiagnostic;
        }

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="userUnit">The units the channel data should be displayed in.</param>
        /// <param name="minRate">The minimum sample rate.</param>
        /// <param name="maxRate">The maximum sample rate.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <param name="isDiagnostic">If true, the channel is not normally written to storage.</param>
        /// <exception cref="ArgumentException">minRate is greater than maxRate.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(string userUnit, int minRate, int maxRate, DataType dataType, bool isDiagnostic)
            : this(userUnit, minRate, maxRate, dataType)
        {
            // The flag is applied after the min/max user-unit construction completes, and it
            // overrides the default diagnostic setting.
            IsDiagnostic = isDiagnostic;
        }

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="quantity">The fixed quantity of the channel.</param>
        /// <param name="rate">The sample rate.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <param name="isDiagnostic">If true, the channel is not normally written to storage.</param>
        /// <exception cref="ArgumentException">minRate is greater than maxRate.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(Quantity quantity, int rate, DataType dataType, bool isDiagnostic)
            : this(quantity, s_minRate, rate, dataType)
        {
            // This chains through the min/max overload with a minimum of 1, so rate 50 allows 1 to
            // 50. A rate below 1 leaves the minimum above the maximum.
            IsDiagnostic = isDiagnostic;
        }

        /// <summary>
        /// Creates a new instance of the FixedQuantityChannel class.
        /// </summary>
        /// <param name="userUnit">The units the channel data should be displayed in.</param>
        /// <param name="rate">The sample rate.</param>
        /// <param name="dataType">The storage format of the data.</param>
        /// <param name="isDiagnostic">If true, the channel is not normally written to storage.</param>
        /// <exception cref="ArgumentException">minRate is greater than maxRate.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have user data sets.</exception>
        /// <exception cref="ArgumentException">Not all of the Quantitys in the supplied CompositeQuantity have the same DataType.</exception>
        public FixedQuantityChannel(string userUnit, int rate, DataType dataType, bool isDiagnostic)
            : this(userUnit, s_minRate, rate, dataType)
        {
            // This chains with a minimum of 1, just like the quantity version: rate 20 allows 1 to
            // 20. The flag is set afterwards.
            IsDiagnostic = isDiagnostic;
        }

        #endregion

        #region +  Properties  +

        /// <summary>
        /// Gets or sets the Name of the channel.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">An attempt to set the value to Nothing.</exception>
        /// <exception cref="System.ArgumentException">The element cannot be edited at this moment.</exception>
        public string Name
        {
            // This property hides the base Name rather than overriding it. The editability check
            // therefore applies only when the channel is accessed through a FixedQuantityChannel
            // reference. Code holding a Channel reference goes straight to the base property.
            get {
                return base.Name;
            }
            set {
                // A rename is accepted only while the element is editable. Otherwise
                // NotEditableException is thrown and the name stays as it was.
                if (IsEditable) {
                    base.Name = value;
                } else {
                    throw new NotEditableException();
                }
            }
        }

        #endregion

        #region +  Events  +

        /// <summary>
        /// This is raised from OnNameChanged after the base handling, and it receives the same
        /// event data.
        /// </summary>
        public event EventHandler NameChanged;

        #endregion

        #region +  Methods  +

        /// <summary>
        /// Deserialize the passed BinaryReader into the calling object.
        /// </summary>
        /// <param name="reader">Reader to re-inflate from.</param>
        /// <exception cref="IOException">The serialized data is corrupt or incomplete.</exception>
        /// <exception cref="ArgumentNullException">reader is a null reference (Nothing in Visual Basic).</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Guaranteed to be not null.")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Only an upper bound is checked. Any version up to s_currentVersion is read, and a
            // newer one throws before the base data is touched.
            int version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }
            // This class stores no fields of its own, so only base data follows the version.
            base.Deserialize(reader);
        }

        /// <summary>
        /// Serialize the calling object to the passed BinaryWriter.
        /// </summary>
        /// <param name="writer">Writer to deflate to.</param>
        /// <exception cref="ArgumentNullException">writer is a null reference (Nothing in Visual Basic).</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Guaranteed to be not null.")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version is written first so that Deserialize can reject a newer format before it
            // reads any base data.
            writer.Write(s_currentVersion);
            // Nothing follows the base data. Adding a field here needs a matching read in
            // Deserialize and a version increase.
            base.Serialize(writer);
        }

        /// <summary>
        /// The base handling runs first, so NameChanged subscribers see the state after the base
        /// has processed the rename.
        /// </summary>
        protected override void OnNameChanged(EventArgs e) 
        {
            base.OnNameChanged(e);

            // The event is null when nobody has subscribed, which is why it is checked before
            // being raised.
            if (NameChanged != null) {
                NameChanged(this, e);
            }

         }

        #endregion
    }
}
