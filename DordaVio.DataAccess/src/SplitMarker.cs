/*
 * Takes a snapshot of a native split marker. The constructor reads five values through
 * EngineFunctions from the given pointer and keeps no reference to it. The properties only return
 * those stored copies, so they stay valid after the native marker is gone.
 */
using System;
using System.Security.Permissions;

namespace DordaVio.DataAccess
{
	/// <summary>Provides access to split marker information.</summary>
	[SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	[SecurityPermission(SecurityAction.InheritanceDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	public unsafe class SplitMarker
	{
		private long m_id;
		private long m_time;
		private long m_timeOffset;
		private double m_distanceOffset;
		private byte m_splitCode;

        #region Constructors
        internal SplitMarker(InternalSplitMarker* pSplitMarker)
		{
			FillFromInternal(pSplitMarker);
        }
        
        #endregion

        #region Public Properties
		public long Id
		{
			get
			{
				return this.m_id;
			}
		}

		public long Time
		{
			get
			{
				return this.m_time;
			}
		}

		public long TimeOffset
		{
			get
			{
				return this.m_timeOffset;
			}
		}

		public double DistanceOffset
		{
			get
			{
				return this.m_distanceOffset;
			}
		}

		public byte SplitCode
		{
			get
			{
				return this.m_splitCode;
			}
		}

		/// <summary>
		/// The pointer must be valid for the whole call. Each value is read once, and the split
		/// code is kept as the raw byte that EngineFunctions returns.
		/// </summary>
		private void FillFromInternal(InternalSplitMarker* pSplitMarker)
		{
			m_id = EngineFunctions.GetSplitMarkerId(pSplitMarker);
			m_time = EngineFunctions.GetSplitMarkerTime(pSplitMarker);
			m_timeOffset = EngineFunctions.GetSplitMarkerTimeOffset(pSplitMarker);
			m_distanceOffset = EngineFunctions.GetSplitMarkerDistanceOffset(pSplitMarker);
			m_splitCode = EngineFunctions.GetSplitMarkerSplitCode(pSplitMarker);
        }
        
        #endregion
    }
}
