using System;
using System.Security.Permissions;

namespace DordaVio.DataAccess
{
	/// <summary>Provides access to RegionMarker information.</summary>
	[SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	[SecurityPermission(SecurityAction.InheritanceDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	public unsafe class RegionMarker
	{
		private long m_id;
		private long m_time;
		private long m_timeOffset;
		private double m_distanceOffset;
		private int m_lapNumber;
		private byte m_fromRealLapBeacon;

        #region Constructors

		/// <summary>
		/// Copies every value out of the native marker at construction, so the object stays
		/// readable after the native marker is gone.
		/// </summary>
		internal RegionMarker(InternalRegionMarker* pRegionMarker)
		{
			FillFromInternal(pRegionMarker);
		}

        #endregion

        #region Public Properties
        
        public long Id
		{
			get
			{
				return m_id;
			}
		}

		public long Time
		{
			get
			{
				return m_time;
			}
		}

		public long TimeOffset
		{
			get
			{
				return m_timeOffset;
			}
		}

		public double DistanceOffset
		{
			get
			{
				return m_distanceOffset;
			}
		}

		public int LapNumber
		{
			get
			{
				return m_lapNumber;
			}
		}

		public byte FromRealLapBeacon
		{
			get
			{
				return m_fromRealLapBeacon;
			}
		}

		/// <summary>
		/// The pointer must be valid and non-null here; each field is read through EngineFunctions and none
		/// of them is read again later.
		/// </summary>
		private void FillFromInternal(InternalRegionMarker* pRegionMarker)
		{
			m_id = EngineFunctions.GetRegionMarkerId(pRegionMarker);
			m_time = EngineFunctions.GetRegionMarkerTime(pRegionMarker);
			m_timeOffset = EngineFunctions.GetRegionMarkerTimeOffset(pRegionMarker);
			m_distanceOffset = EngineFunctions.GetRegionMarkerDistanceOffset(pRegionMarker);
			m_lapNumber = EngineFunctions.GetRegionMarkerLapNumber(pRegionMarker);
			// Kept as the raw byte that EngineFunctions returns, not converted to a bool.
			m_fromRealLapBeacon = EngineFunctions.GetRegionMarkerFromRealLapBeacon(pRegionMarker);
        }
        
        #endregion
    }
}
