/*
 * Wraps an unmanaged telemetry provider pointer together with the provider's name, setup,
 * channel-name-to-id map and the set of channels requested for publishing. Periodic sample arrays
 * of every numeric element type are passed on through one internal routine, while each aperiodic
 * overload rejects its input with NotSupportedException. The private checks validate a channel id
 * or an event name before data is added and report whether a setup is present. Disposal runs
 * through DelayFree, which clears the native pointer and disposes the two callback thunks for
 * channel requests and revokes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace DordaVio.DataAccess
{
	/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Docs/*'/>
	public sealed unsafe partial class TelemetryProvider : IPdsIdDataWriter, IDisposable
	{
		/// <summary>
		/// Dispose(true) calls this; it clears m_pProvider, so GetProvider returns null afterwards,
		/// and disposes each non-null thunk.
		/// </summary>
		private void DelayFree()
		{
			if ( m_pProvider != null ) {
				m_pProvider = null;
			}

			// Disposing a DelegateThunk frees the GCHandle that kept its delegate alive, after
			// which the delegate behind that function pointer may be collected.
			if ( m_requestChannels != null ) {
				m_requestChannels.Dispose();
			}

			if ( m_revokeChannels != null ) {
				m_revokeChannels.Dispose();
			}

		}

		/// <summary>
		/// This function is for internal use only.
		/// NOTE: There is no guarantee of exception safety.
		/// </summary>
		internal CRTTelemetryProvider* GetProvider()
		{
			// Returns the raw pointer with no check; it is null once DelayFree has run.
			return m_pProvider;
		}

		#region Properties

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Properties/Name/*'/>
		public string Name
		{
			get { return m_name; }
		}

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Properties/ChannelIds/*'/>
		public Dictionary<string, UInt16> ChannelIds
		{
			// Returns the dictionary itself, not a copy, so a caller that changes it changes the
			// ids that CanAddChannelData checks against.
			get { return m_channelIds; }
		}

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Events/ChannelIdsChanged/*'/>
		public event EventHandler ChannelIdsChanged;

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Properties/RequestedChannels/*'/>
		public IEnumerable<long> RequestedChannels
		{
			// Exposes only the keys, the ids of the requested channels, as a live view that
			// follows later changes to the dictionary; the values stay private.
			get { return m_requestedChannels.Keys; }
		}

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Events/RequestedChannelsChanged/*'/>
		public event EventHandler<RequestedChannelsChangedEventArgs> RequestedChannelsChanged;

		#endregion

		#region Methods
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataAperiodicDouble/*'/>
		public void AddChannelData( UInt16 id, bool continuous, Int64[] aperiodicTimes, double[] data )
		{
			// Each aperiodic overload throws at once, whatever its arguments, so none of their
			// data is recorded.
			throw new NotSupportedException( s_AperiodicDataExceptionMessage );
		}
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataAperiodicFloat/*'/>
		public void AddChannelData( UInt16 id, bool continuous, Int64[] aperiodicTimes, float[] data )
		{
			throw new NotSupportedException( s_AperiodicDataExceptionMessage );
		}
	
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataAperiodicInt/*'/>
		public void AddChannelData( UInt16 id, bool continuous, Int64[] aperiodicTimes, Int32[] data )
		{
			throw new NotSupportedException( s_AperiodicDataExceptionMessage );
		}
	
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataAperiodicUInt/*'/>
		public void AddChannelData( UInt16 id, bool continuous, Int64[] aperiodicTimes, UInt32[] data )
		{
			throw new NotSupportedException( s_AperiodicDataExceptionMessage );
		}
	
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataAperiodicShort/*'/>
		public void AddChannelData( UInt16 id, bool continuous, Int64[] aperiodicTimes, Int16[] data )
		{
			throw new NotSupportedException( s_AperiodicDataExceptionMessage );
		}
	
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataAperiodicUShort/*'/>
		public void AddChannelData( UInt16 id, bool continuous, Int64[] aperiodicTimes, UInt16[] data )
		{
			throw new NotSupportedException( s_AperiodicDataExceptionMessage );
		}
	
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataAperiodicSByte/*'/>
		public void AddChannelData( UInt16 id, bool continuous, Int64[] aperiodicTimes, SByte[] data )
		{
			throw new NotSupportedException( s_AperiodicDataExceptionMessage );
		}
	
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataAperiodicByte/*'/>
		public void AddChannelData( UInt16 id, bool continuous, Int64[] aperiodicTimes, Byte[] data )
		{
			throw new NotSupportedException( s_AperiodicDataExceptionMessage );
		}
	
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataPeriodicDouble/*'/>
		public void AddChannelData( UInt16 id, Int64 startTime, Int64 interval, bool continuous, double[] data )
		{
			// Each periodic overload passes its five arguments unchanged to
			// AddChannelDataInternal; the overloads differ only in the element type of data.
			AddChannelDataInternal( id, startTime, interval, continuous, data );
		}
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataPeriodicFloat/*'/>
		public void AddChannelData( UInt16 id, Int64 startTime, Int64 interval, bool continuous, float[] data )
		{
			AddChannelDataInternal( id, startTime, interval, continuous, data );
		}
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataPeriodicInt/*'/>
		public void AddChannelData( UInt16 id, Int64 startTime, Int64 interval, bool continuous, Int32[] data )
		{
			AddChannelDataInternal( id, startTime, interval, continuous, data );
		}
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataPeriodicUInt/*'/>
		public void AddChannelData( UInt16 id, Int64 startTime, Int64 interval, bool continuous, UInt32[] data )
		{
			AddChannelDataInternal( id, startTime, interval, continuous, data );
		}
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataPeriodicShort/*'/>
		public void AddChannelData( UInt16 id, Int64 startTime, Int64 interval, bool continuous, Int16[] data )
		{
			AddChannelDataInternal( id, startTime, interval, continuous, data );
		}
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataPeriodicUShort/*'/>
		public void AddChannelData( UInt16 id, Int64 startTime, Int64 interval, bool continuous, UInt16[] data )
		{
			AddChannelDataInternal( id, startTime, interval, continuous, data );
		}
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataPeriodicSByte/*'/>
		public void AddChannelData( UInt16 id, Int64 startTime, Int64 interval, bool continuous, SByte[] data )
		{
			AddChannelDataInternal( id, startTime, interval, continuous, data );
		}
		
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/AddChannelDataPeriodicByte/*'/>
		public void AddChannelData( UInt16 id, Int64 startTime, Int64 interval, bool continuous, Byte[] data )
		{
			AddChannelDataInternal( id, startTime, interval, continuous, data );
		}

		/// <summary>
		/// Throws ArgumentException when id is not one of the values in m_channelIds; because the
		/// dictionary is keyed by name, the check scans all values. For a known id it returns true
		/// only when a setup exists. Example: with m_channelIds holding "speed" mapped to 3, id 3
		/// passes and id 4 throws.
		/// </summary>
		private bool CanAddChannelData( UInt16 id )
		{
			if ( !m_channelIds.ContainsValue( id ) ) {
				throw new ArgumentException( "The channel is not present in the setup", "id" );
			}
			// A missing setup yields false rather than an exception, which leaves the choice of
			// what to do to the caller.
			return ( m_setup == null )? false : true;
		}
		
		private bool CanAddEvent( string eventName )
		{
			// A null or empty name throws ArgumentNullException before the setup is looked at.
			if ( string.IsNullOrEmpty( eventName ) ) throw new ArgumentNullException( "name" );
			return ( m_setup == null )? false : true;
		}
		#endregion

		#region Data

		/// <summary>
		/// Shared by all eight aperiodic overloads as their exception message.
		/// </summary>
		private const string s_AperiodicDataExceptionMessage = "Aperiodic data not supported";

		private string m_name; // the name of the provider
		private TelemetrySetup m_setup; // the setup of the telemetry provider
		/// <summary>
		/// Keyed by channel name with the id as value, so a search by id has to scan the values.
		/// </summary>
		private Dictionary<string, UInt16> m_channelIds;	// The ID's by each channel name
		private CRTTelemetryProvider* m_pProvider; // pointer to unmanaged telemetry provider
		private Dictionary<Int64, object> m_requestedChannels; // the channels by id that are to be published.
		private DelegateThunk m_requestChannels; // callback function for channel requests
		private DelegateThunk m_revokeChannels; // callback function for channel revoke
		#endregion

		#region IDisposable Members

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/TelemetryProviderTypes/TelemetryProvider/Methods/Dispose/*'/>
		protected void Dispose( bool disposing )
		{
			if( disposing )
			{
				// With disposing false nothing is released.
				DelayFree();
			}
		}

		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/IDisposable/Dispose/*'/>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		#endregion
	}
}
