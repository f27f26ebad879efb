using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using System.Drawing;
using DordaVio.Calibration; 
using DordaVio.Toolset;

namespace DordaVio.DataAccess {
	/// <summary>
	/// Abstract base class for Lorlaria DataAccessEngine Creators.
	/// </summary>
	public abstract partial class DAECreator : IDisposable {
        /// <summary>
        /// Built once in the static constructor and shared by every instance.
        /// </summary>
        private static XmlSerializer m_pcodeSerializer;
        /// <summary>
        /// Shared lookup used by LookupUnit to turn unit text into a quantity and a unit.
        /// </summary>
        private static UnitsDatabase m_unitsDatabase;
		/// <summary>
		/// Initializes a new instance of the <see cref="DAECreator"/> class. 
		/// </summary>
		/// <exception cref="DataAccessException"/>
		/// <exception cref="InvalidOperationException"/>
		public DAECreator()
		{
			// The native creator has to be used from an STA thread, so the constructor rejects any
			// other thread before anything is set up.
			if(Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
				throw new DataAccessException("PdsFileCreator must be created on a thread with apartment state set to STA");
		}

        #region InternalDAECreator
        /*
         * This section of code adds portions of DataAccessEngine::CInternalDAECreator
         */
        
        /// <summary>
        /// Gets the maximum number of custom groups that can be defined.
        /// </summary>
        /// <value>The maximum number of custom groups.</value>
        public static int MaxCustomGroups{ get { return NativeMethods.GetMaxCustomGroups(); }}
        
        /// <summary>
        /// Gets the qualefen group name.
        /// </summary>
        /// <value>The qualefen group name.</value>
        public static unsafe string QualefenGroupName{ get { return new string(NativeMethods.GetQualefenGroupName()); }}
        
        /// <summary>
        /// Adds a raw channel to this creator.
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="dataType">The data type of the channel.</param>
        /// <param name="quantity">The quantity of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <param name="groups">The collection of <see cref="Group"/> that the channel belongs to.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        public void AddBasicChannel(string name, DataType dataType, Quantity quantity, ChannelDisplayProperties properties, IEnumerable<string> groups) {
        	// A null properties object fails here with ArgumentException rather than
        	// ArgumentNullException.
        	if (properties == null) throw new ArgumentException("Invalid properties", "properties");
      
            // The false flag is passed the same way by every public add method.
            AddBasicChannelCore(name, dataType, quantity, properties, false, groups);
        }
        
        /// <summary>
        /// Adds a raw channel to this creator.
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="dataType">The data type of the channel.</param>
        /// <param name="quantity">The quantity of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        public void AddBasicChannel(string name, DataType dataType, Quantity quantity, ChannelDisplayProperties properties) {
            // Passes null groups, so the channel is added without custom groups.
            AddBasicChannel(name, dataType, quantity, properties, null);
        }
        
        /// <summary>
        /// Adds a raw channel to this creator.
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="dataType">The data type of the channel.</param>
        /// <param name="unit">The unit of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <param name="groups">The collection of <see cref="Group"/> that the channel belongs to.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        /// <seealso cref="WindsorCalibrationService.ContainsUnit"/>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        public void AddBasicChannel(string name, DataType dataType, string unit, ChannelDisplayProperties properties, IEnumerable<string> groups) {
            if (properties == null) throw new ArgumentException("Invalid properties", "properties"); 
            
            // The caller's properties object is changed in place: the unit text and Base display
            // unit remain after the call.
            properties.UserUnit = unit;
            
            // With a text unit the quantity is unknown, so display falls back to the base unit and
            // the text is shown instead.
            properties.DisplayUnit = Unit.Base;
            
            // Quantity.Unknown goes with the Base unit set above; the quantity comes only from the
            // unit text.
            AddBasicChannelCore(name, dataType, Quantity.Unknown, properties, false, groups);
        }
        
        /// <summary>
        /// Adds a raw channel to this creator.
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="dataType">The data type of the channel.</param>
        /// <param name="unit">The unit of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        /// <seealso cref="WindsorCalibrationService.ContainsUnit"/>
        public void AddBasicChannel(string name, DataType dataType, string unit, ChannelDisplayProperties properties) {
            // Passes null groups, so the channel is added without custom groups.
            AddBasicChannel(name, dataType, unit, properties, null);
        }

        /// <summary>
        /// Adds a normalized channel to this creator.
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="rawDataType">The raw data type of the channel.</param>
        /// <param name="returnedDataType">The returned data type of the channel.</param>
        /// <param name="quantity">The quantity of the channel.</param>
        /// <param name="gain">The gain of the channel.</param>
        /// <param name="offset">The offset of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <param name="groups">The collection of <see cref="Group"/> that the channel belongs to.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, Quantity quantity, double gain, double offset, ChannelDisplayProperties properties, IEnumerable<string> groups) {
            if (properties == null) throw new ArgumentException("Invalid properties", "properties");

            // The false flag is passed the same way by every public add method.
            AddNormalizedChannelCore(name, rawDataType, returnedDataType, quantity, gain, offset, properties, false, groups);
        }
        
        /// <summary>
        /// Adds a normalized channel to this creator.
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="rawDataType">The raw data type of the channel.</param>
        /// <param name="returnedDataType">The returned data type of the channel.</param>
        /// <param name="quantity">The quantity of the channel.</param>
        /// <param name="gain">The gain of the channel.</param>
        /// <param name="offset">The offset of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, Quantity quantity, double gain, double offset, ChannelDisplayProperties properties) {
            // Passes null groups, so the channel is added without custom groups.
            AddNormalizedChannel(name, rawDataType, returnedDataType, quantity, gain, offset, properties, null);
        }
        
        /// <summary>
        /// Adds a normalized channel to this creator.
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="rawDataType">The raw data type of the channel.</param>
        /// <param name="returnedDataType">The returned data type of the channel.</param>
        /// <param name="unit">The unit of the channel.</param>
        /// <param name="gain">The gain of the channel.</param>
        /// <param name="offset">The offset of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <param name="groups">The collection of <see cref="Group"/> that the channel belongs to.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        /// <seealso cref="WindsorCalibrationService.ContainsUnit"/>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, string unit, double gain, double offset, ChannelDisplayProperties properties, IEnumerable<string> groups) {
            if (properties == null) throw new ArgumentException("Invalid properties", "properties");
        
            // The caller's properties object is changed in place, the same as for basic channels.
            properties.UserUnit = unit;
        
            properties.DisplayUnit = Unit.Base;
            
            // Gain and offset pass through unchanged; the quantity is unknown because only unit
            // text was given.
            AddNormalizedChannelCore(name, rawDataType, returnedDataType, Quantity.Unknown, gain, offset, properties, false, groups);
        }
        
        /// <summary>
        /// Adds a normalized channel to this creator.
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="rawDataType">The raw data type of the channel.</param>
        /// <param name="returnedDataType">The returned data type of the channel.</param>
        /// <param name="unit">The unit of the channel.</param>
        /// <param name="gain">The gain of the channel.</param>
        /// <param name="offset">The offset of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        /// <seealso cref="WindsorCalibrationService.ContainsUnit"/>
        public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, string unit, double gain, double offset, ChannelDisplayProperties properties) {
            // Passes null groups, so the channel is added without custom groups.
            AddNormalizedChannel(name, rawDataType, returnedDataType, unit, gain, offset, properties, null);
        }
       
        /// <summary>
        /// Adds a mathematical channel to this creator (the cpcode will be applied to the data when read).
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="dataType">The data type of the channel.</param>
        /// <param name="quantity">The quantity of the channel.</param>
        /// <param name="pcode">The cpcode of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <param name="groups">The collection of <see cref="Group"/> that the channel belongs to.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="ValidationException"/>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        public void AddMathChannel(string name, DataType dataType, Quantity quantity, PcodeRecord pcode, ChannelDisplayProperties properties, IEnumerable<string> groups) {
            if (properties == null) throw new ArgumentException("Invalid properties", "properties");
            
            // The false flag is passed the same way by every public add method.
            AddMathChannelCore(name, dataType, quantity, pcode, properties, false, groups);
        }
        
        /// <summary>
        /// Adds a mathematical channel to this creator (the cpcode will be applied to the data when read).
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="dataType">The data type of the channel.</param>
        /// <param name="quantity">The quantity of the channel.</param>
        /// <param name="pcode">The cpcode of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="ValidationException"/>
        public void AddMathChannel(string name, DataType dataType, Quantity quantity, PcodeRecord pcode, ChannelDisplayProperties properties) {
            // Passes null groups, so the channel is added without custom groups.
            AddMathChannel(name, dataType, quantity, pcode, properties, null);
        }


        /// <summary>
        /// Adds a mathematical channel to this creator (the cpcode will be applied to the data when read).
        /// </summary>
        /// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
        /// <param name="dataType">The data type of the channel.</param>
        /// <param name="unit">The unit of the channel.</param>
        /// <param name="pcode">The cpcode of the channel.</param>
        /// <param name="properties">The channel's display properties.</param>
        /// <param name="groups">The collection of <see cref="Group"/> that the channel belongs to.</param>
        /// <exception cref="DataAccessException"/>
        /// <exception cref="LicenseException"/>
        /// <exception cref="SecurityException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="OutOfMemoryException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="ValidationException"/>
        /// <seealso cref="WindsorCalibrationService.ContainsUnit"/>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        public void AddMathChannel(string name, DataType dataType, string unit, PcodeRecord pcode, ChannelDisplayProperties properties, IEnumerable<string> groups) {
            if (properties == null) throw new ArgumentException("Invalid properties", "properties");
        
            // The caller's properties object is changed in place, the same as for basic channels.
            properties.UserUnit = unit;
           
            properties.DisplayUnit = Unit.Base;

            // Goes through the quantity overload, so the null check on properties runs a second
            // time.
            AddMathChannel(name, dataType, Quantity.Unknown, pcode, properties, groups);
        }
        

		/// <summary>
		/// Adds a mathematical channel to this creator (the cpcode will be applied to the data when read).
		/// </summary>
		/// <param name="name">The name of the channel. The channel's name must be unique with this PDS file.</param>
		/// <param name="dataType">The data type of the channel.</param>
		/// <param name="unit">The unit of the channel.</param>
		/// <param name="pcode">The cpcode of the channel.</param>
		/// <param name="properties">The channel's display properties.</param>
		/// <exception cref="DataAccessException"/>
		/// <exception cref="LicenseException"/>
		/// <exception cref="SecurityException"/>
		/// <exception cref="UnauthorizedAccessException"/>
		/// <exception cref="ArgumentException"/>
		/// <exception cref="OutOfMemoryException"/>
		/// <exception cref="ArgumentNullException"/>
		/// <exception cref="InvalidOperationException"/>
		/// <exception cref="ValidationException"/>
		/// <seealso cref="WindsorCalibrationService.ContainsUnit"/>
        public void AddMathChannel(string name, DataType dataType, string unit, PcodeRecord pcode, ChannelDisplayProperties properties) {
            // Passes null groups, so the channel is added without custom groups.
            AddMathChannel(name, dataType, unit, pcode, properties, null);
        }
        #endregion

		/*
		 * This section of code adds portions of DataAccessEngine::CInternalDAECreator which 
		 * are outside of the original wrapped section of code.  These methods deal with 
		 * translation between managed internal types and underlying native type 
		 * representation.
		 *
		 * This has to be in DAECreator, because Create needs access to the native pointer
		 */

		/// <summary>
		/// Lookups up the unit text, and sets the quantity and unit based on that text.
		/// </summary>
		/// <param name="unitText">The unit text.</param>
		/// <param name="quantity">The quantity.</param>
		/// <param name="unit">The unit.</param>
		private static void LookupUnit(ref string unitText, ref Quantity quantity, ref Unit unit) {
			// If the quantity lookup fails, both outputs are reset, so callers never see a unit
			// left over from an earlier call.
			if (m_unitsDatabase.QuantityFromUnitAbbr(unitText, ref quantity))
				m_unitsDatabase.UnitFromUnitAbbr(unitText, ref unit);
			else
			{
				// Unknown quantity with Base unit is the same fallback the text-unit add methods
				// use.
				quantity = Quantity.Unknown;
				unit = Unit.Base;
			}
		}

		/// <summary>
		/// Formats the given colour into a string suitable for writing to a file's channel metadata.
		/// </summary>
		/// <param name="color">The colour.</param>
		private static string FormatColour(Color color) {
			// Writes 0xRRGGBB and drops alpha. For example, Color.Blue gives "0x0000FF".
			return string.Format(System.Globalization.CultureInfo.CurrentCulture, "0x{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
		}


		/// <summary>
		/// Any DataType outside the eight listed values throws ArgumentException.
		/// </summary>
		private static tagInternalDataType ConvertDataType(DataType dataType) {
			switch (dataType) {
				case DataType.S8:
					return tagInternalDataType.internalDataType_S8;
				case DataType.U8:
					return tagInternalDataType.internalDataType_U8;
				case DataType.S16:
					return tagInternalDataType.internalDataType_S16;
				case DataType.U16:
					return tagInternalDataType.internalDataType_U16;
				case DataType.S32:
					return tagInternalDataType.internalDataType_S32;
				case DataType.U32:
					return tagInternalDataType.internalDataType_U32;
				case DataType.F32:
					return tagInternalDataType.internalDataType_F32;
				case DataType.F64:
					return tagInternalDataType.internalDataType_F64;
				default:
				    throw new ArgumentException("dataType");
			}
		}
        
        /*
         * Constructor for static members.
         */
        static DAECreator() { 
            // XmlSerializer generates a serialization assembly at construction, so building it
            // once here avoids repeating that cost for every creator.
            m_pcodeSerializer = new XmlSerializer(typeof(PcodeRecord));
            m_unitsDatabase = new UnitsDatabase();
        }

        /// <summary>
        /// Has nothing to release at this level; subclasses override it to free native resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization assumes Dispose(true) has already done all cleanup.
            GC.SuppressFinalize(this);
        }

		/// <summary>
		/// Each subclass supplies the native creator pointer that the shared channel-adding code
		/// works on.
		/// </summary>
		protected abstract unsafe CInternalDAECreator * GetCreator();
	}
}
