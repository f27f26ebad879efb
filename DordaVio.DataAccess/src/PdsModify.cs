/*
 * Checks the arguments for adding channels, split markers and channel samples and forwards each
 * overload to one internal worker, so that every overload shares one path into the native modify
 * object. Unit-string overloads rewrite the caller's display properties and use
 * Quantity.Undefined. Overloads without groups pass null. The four change events and
 * ChannelDataChanged are raised through the On... methods. PdsFileReader subscribes to the first
 * four to reload its reader caches. The native pointers start as null, and GetInternalModify gives
 * the modify pointer to the reader. Construction needs a non-null outing callback and an STA
 * thread, and disposal goes through ReleaseCommon.
 */
using System.Collections.Generic;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using DordaVio.Toolset;

namespace DordaVio.DataAccess
{
	[SecurityPermission(SecurityAction.InheritanceDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	[SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	internal sealed partial class PdsModify : IPdsModify, IDisposable
	{
		/// <summary>
		/// Raised through OnChannelsChanged; PdsFileReader handles it by calling
		/// PdsReader.LoadChannelDescriptions.
		/// </summary>
		public event EventHandler ChannelsChanged;

		/// <summary>
		/// PdsFileReader handles this by reloading the reader's event names.
		/// </summary>
		public event EventHandler EventsChanged;

		/// <summary>
		/// PdsFileReader handles this by reloading the reader's blob descriptions.
		/// </summary>
		public event EventHandler BlobsChanged;

		/// <summary>
		/// PdsFileReader handles this by reloading the reader's constants.
		/// </summary>
		public event EventHandler ConstantsChanged;

		/// <summary>
		/// Uses its own handler type so that subscribers get ChannelDataChangedArgs instead of
		/// plain EventArgs.
		/// </summary>
		public event ChannelDataChangedHandler ChannelDataChanged;

		#region Fields
		/// <summary>
		/// The constructor leaves this null; nothing in this part of the class assigns it.
		/// </summary>
		private unsafe InternalPdsReaderInterfaces* m_pdsInterfaces;
		/// <summary>
		/// Null after construction; GetInternalModify returns it as it is, so the reader can be
		/// given a null pointer.
		/// </summary>
		private unsafe CInternalPdsModify* m_pdsModify;
		/// <summary>
		/// Stored before the null check, but a throwing constructor yields no object, so a stored
		/// null is never used.
		/// </summary>
		private Action m_onOutingInformationChanged;
        #endregion

        #region Constructors
		/// <summary>
		/// Checks run in a fixed order: the fields are set, then the callback is checked, then the
		/// thread's apartment state, so a null callback is reported even on a non-STA thread.
		/// </summary>
		public unsafe PdsModify(Action onOutingInformationChanged)
		{
			m_pdsInterfaces = null;
			m_pdsModify = null;
			m_onOutingInformationChanged = onOutingInformationChanged;

			// The callback is required; PdsFileReader passes PdsReader.LoadOutingInformation here.
			if (onOutingInformationChanged == null)
			{
				throw new ArgumentNullException(nameof(onOutingInformationChanged));
			}

			// The native modify interface requires an STA thread.
			if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
			{
				// Throws DataAccessException, not an argument exception, because the fault lies in
				// the calling thread.
				throw new DataAccessException("PdsModify must be created on a thread with apartment state set to STA");
			}
        }
        
        #endregion

        #region Public methods
        /// <summary>
        /// A null groups value is allowed and is passed straight through; the overloads without
        /// groups pass null.
        /// </summary>
        public void AddBasicChannel(string name, DataType dataType, Quantity quantity, ChannelDisplayProperties properties, IEnumerable<string> groups)
		{
			// Properties are checked before name, so a call with both null reports properties.
			if (properties == null)
			{
				throw new ArgumentNullException(nameof(properties));
			}

			// An empty name is rejected too, with ArgumentNullException rather than
			// ArgumentException.
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException(nameof(name));
			}

			// The quantity overload leaves properties untouched, unlike the unit overload below.
			AddBasicChannelInternal(name, dataType, quantity, properties, groups);
		}

		public void AddBasicChannel(string name, DataType dataType, string unit, ChannelDisplayProperties properties, IEnumerable<string> groups)
		{
			if (properties == null)
			{
				throw new ArgumentNullException(nameof(properties));
			}

			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException(nameof(name));
			}

			// Using a free-text unit overwrites the caller's properties object. It sets UserUnit,
			// resets DisplayUnit to Undefined and uses Quantity.Undefined.
			properties.UserUnit = unit;
			properties.DisplayUnit = Unit.Undefined;

			// For example, unit "rpm" ends up in properties.UserUnit, DisplayUnit becomes
			// Unit.Undefined, and the quantity passed on is Quantity.Undefined.
			AddBasicChannelInternal(name, dataType, Quantity.Undefined, properties, groups);
		}
		
		/// <summary>
		/// Null groups goes into the full overload's checks, so properties and name are still
		/// validated.
		/// </summary>
		public void AddBasicChannel(string name, DataType dataType, Quantity quantity, ChannelDisplayProperties properties)
		{
			AddBasicChannel(name, dataType, quantity, properties, null);
		}

		public void AddBasicChannel(string name, DataType dataType, string unit, ChannelDisplayProperties properties)
		{
			AddBasicChannel(name, dataType, unit, properties, null);
		}

		/// <summary>
		/// Gain and offset are passed on unchecked; zero, NaN and infinite values are not rejected
		/// here.
		/// </summary>
		public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, Quantity quantity, double gain,
			double offset, ChannelDisplayProperties properties, IEnumerable<string> groups)
		{
			if (properties == null)
			{
				throw new ArgumentNullException(nameof(properties));
			}

			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException(nameof(name));
			}

			// Both data types go through unchanged; a value outside the eight supported types can
			// still make ConvertDataType throw ArgumentException.
			this.AddNormalizedChannelInternal(name, rawDataType, returnedDataType, quantity, gain, offset, properties, groups);
		}

		public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, string unit, double gain,
			double offset, ChannelDisplayProperties properties, IEnumerable<string> groups)
		{
			if (properties == null)
			{
				throw new ArgumentNullException(nameof(properties));
			}

			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException(nameof(name));
			}

			// This mutates the caller's properties object in the same way as the unit overload of
			// AddBasicChannel.
			properties.UserUnit = unit;
			properties.DisplayUnit = Unit.Undefined;

			// Quantity is forced to Undefined, so the free-text unit is the only unit information
			// this channel gets.
			this.AddNormalizedChannelInternal(name, rawDataType, returnedDataType, Quantity.Undefined, gain, offset, properties, groups);
		}
		
		public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, Quantity quantity, double gain,
			double offset, ChannelDisplayProperties properties)
		{
			AddNormalizedChannel(name, rawDataType, returnedDataType, quantity, gain, offset, properties, null);
		}

		public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, string unit, double gain,
			double offset, ChannelDisplayProperties properties)
		{
			AddNormalizedChannel(name, rawDataType, returnedDataType, unit, gain, offset, properties, null);
		}

		/// <summary>
		/// Adds a split marker with split code 0.
		/// </summary>
		public void AddSplitMarker(long time)
		{
			// Calls the two-argument overload, so markers added this way and those with an
			// explicit code of 0 cannot be told apart.
			AddSplitMarker(time, 0);
		}

		/// <summary>
		/// Aperiodic data: each value is paired with the time at the same index in aperiodicTimes.
		/// </summary>
		public void AddChannelData(string channelName, [MarshalAs(UnmanagedType.U1)] bool continuous, long[] aperiodicTimes, double[] data)
		{
			// The public signature has continuous before aperiodicTimes, but the worker takes the
			// times first; keep this order when adding a type.
			AddAperiodicChannelDataInternal(channelName, aperiodicTimes, continuous, data);
		}

		public void AddChannelData(string channelName, [MarshalAs(UnmanagedType.U1)] bool continuous, long[] aperiodicTimes, float[] data)
		{
			// The float overload differs from the double one only in element type; all eight
			// overloads call the same worker.
			AddAperiodicChannelDataInternal(channelName, aperiodicTimes, continuous, data) ;
		}

		public void AddChannelData(string channelName, [MarshalAs(UnmanagedType.U1)] bool continuous, long[] aperiodicTimes, int[] data)
		{
			AddAperiodicChannelDataInternal(channelName, aperiodicTimes, continuous, data) ;
		}

		public void AddChannelData(string channelName, [MarshalAs(UnmanagedType.U1)] bool continuous, long[] aperiodicTimes, uint[] data)
		{
			AddAperiodicChannelDataInternal(channelName, aperiodicTimes, continuous, data) ;
		}

		public void AddChannelData(string channelName, [MarshalAs(UnmanagedType.U1)] bool continuous, long[] aperiodicTimes, short[] data)
		{
			AddAperiodicChannelDataInternal(channelName, aperiodicTimes, continuous, data) ;
		}

		public void AddChannelData(string channelName, [MarshalAs(UnmanagedType.U1)] bool continuous, long[] aperiodicTimes, ushort[] data)
		{
			AddAperiodicChannelDataInternal(channelName, aperiodicTimes, continuous, data);
		}

		public void AddChannelData(string channelName, [MarshalAs(UnmanagedType.U1)] bool continuous, long[] aperiodicTimes, sbyte[] data)
		{
			AddAperiodicChannelDataInternal(channelName, aperiodicTimes, continuous, data);
		}

		public void AddChannelData(string channelName, [MarshalAs(UnmanagedType.U1)] bool continuous, long[] aperiodicTimes, byte[] data)
		{
			AddAperiodicChannelDataInternal(channelName, aperiodicTimes, continuous, data);
		}
		
		/// <summary>
		/// Periodic data: sample i is at startTime + i * interval. For example, start 1000,
		/// interval 10, three values gives times 1000, 1010 and 1020.
		/// </summary>
		public void AddChannelData(string channelName, long startTime, long interval, [MarshalAs(UnmanagedType.U1)] bool continuous, double[] data)
		{
			// Unlike the aperiodic overloads, this one keeps the parameter order when it forwards
			// to the worker.
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, [MarshalAs(UnmanagedType.U1)] bool continuous, float[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data) ;
		}

		public void AddChannelData(string channelName, long startTime, long interval, [MarshalAs(UnmanagedType.U1)] bool continuous, int[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data) ;
		}

		public void AddChannelData(string channelName, long startTime, long interval, [MarshalAs(UnmanagedType.U1)] bool continuous, uint[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data) ;
		}

		public void AddChannelData(string channelName, long startTime, long interval, [MarshalAs(UnmanagedType.U1)] bool continuous, short[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data) ;
		}

		public void AddChannelData(string channelName, long startTime, long interval, [MarshalAs(UnmanagedType.U1)] bool continuous, ushort[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, [MarshalAs(UnmanagedType.U1)] bool continuous, sbyte[] data)
		{
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

		public void AddChannelData(string channelName, long startTime, long interval, [MarshalAs(UnmanagedType.U1)] bool continuous, byte[] data)
		{
			// The byte overload is the last of eight; the worker gets each array unconverted and
			// in its own element type.
			AddChannelDataInternal(channelName, startTime, interval, continuous, data);
		}

        #endregion

        #region Event Raisers

        /// <summary>
        /// The sender passes through unchanged; with no subscribers the call does nothing.
        /// </summary>
        protected void OnChannelsChanged(Object sender, EventArgs e)
		{
			System.EventHandler evt = ChannelsChanged;
			if (null != evt)
			{
				evt(sender, e);
			}
		}

		protected void OnEventsChanged(Object sender, EventArgs e)
		{
			System.EventHandler evt = EventsChanged;
			if (null != evt)
			{
				evt(sender, e);
			}
		}

		protected void OnBlobsChanged(Object sender, EventArgs e)
		{
			System.EventHandler evt = BlobsChanged;
			if (null != evt)
			{
				evt(sender, e);
			}
		}

		protected void OnConstantsChanged(Object sender, EventArgs e)
		{
			System.EventHandler evt = ConstantsChanged;
			if (null != evt)
			{
				evt(sender, e);
			}
		}

		/// <summary>
		/// The handler is copied to a local first, so an unsubscribe between the null check and the
		/// call cannot cause a null call.
		/// </summary>
		protected void OnChannelDataChanged(Object sender, ChannelDataChangedArgs e)
		{
			ChannelDataChangedHandler evt = ChannelDataChanged;
			if (null != evt)
			{
				evt(sender, e);
			}
		}
		#endregion

		#region Internal Functions
		/// <summary>
		/// PdsFileReader.Modify calls CheckInitialized first and then gives this pointer to
		/// PdsReader.SetModify.
		/// </summary>
		internal unsafe CInternalPdsModify* GetInternalModify()
		{
			return this.m_pdsModify;
		}

		/// <summary>
		/// Maps only the eight concrete types; any other value, including an undefined one, throws
		/// ArgumentException.
		/// </summary>
		private static tagInternalDataType ConvertDataType(DataType dataType)
		{
			// Each of the eight DataType members maps to one internal type with the same sign and
			// width, so S16 gives INTERNAL_S16.
			switch (dataType)
			{
				case DataType.S8:
					{
						return tagInternalDataType.INTERNAL_S8;
					}
				case DataType.U8:
					{
						return tagInternalDataType.INTERNAL_U8;
					}
				case DataType.S16:
					{
						return tagInternalDataType.INTERNAL_S16;
					}
				case DataType.U16:
					{
						return tagInternalDataType.INTERNAL_U16;
					}
				case DataType.S32:
					{
						return tagInternalDataType.INTERNAL_S32;
					}
				case DataType.U32:
					{
						return tagInternalDataType.INTERNAL_U32;
					}
				case DataType.F32:
					{
						return tagInternalDataType.INTERNAL_F32;
					}
				case DataType.F64:
					{
						return tagInternalDataType.INTERNAL_F64;
					}
			}

			// The text "dataType" goes in as the exception message, not as ParamName.
			throw new System.ArgumentException("dataType");
        }
        #endregion

        #region IDisposable implementation

		private void DisposeManaged()
		{
			this.ReleaseCommon();
		}

		/// <summary>
		/// Both branches end in ReleaseCommon, so finalizer-style and explicit disposal release the
		/// same things.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.DisposeManaged();
			}
			else
			{
				this.ReleaseCommon();
			}
		}

		/// <summary>
		/// The public entry point; PdsFileReader.ReleaseCommon calls it after removing its four
		/// handlers.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			// No finalizer is declared in this part of the class, so this call has an effect only
			// if one is declared elsewhere in it.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
