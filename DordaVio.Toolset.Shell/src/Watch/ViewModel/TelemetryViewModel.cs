using System;
using System.ComponentModel;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Shell.Watch.Interfaces;

namespace DordaVio.Toolset.Shell.Watch.ViewModel
{
	/// <summary>
	/// A view model for a telemetry source service.
	/// </summary>
	internal abstract class TelemetryViewModel : DisposableNotifyPropertyChangedBase, ITelemetryViewModel
	{
		#region Data members

		/// <summary>
		/// Shared event args instances avoid a new allocation on each notification.
		/// </summary>
		private static readonly PropertyChangedEventArgs s_isEnabledPropertyChanged = new PropertyChangedEventArgs( "IsEnabled" );
		private static readonly PropertyChangedEventArgs s_namePropertyChanged = new PropertyChangedEventArgs( "Name" );
		private static readonly PropertyChangedEventArgs s_connectionInformationPropertyChanged = new PropertyChangedEventArgs( "ConnectionInformation" );
		private static readonly PropertyChangedEventArgs s_hasErrorsPropertyChanged = new PropertyChangedEventArgs( "HasErrors" );

		private String m_name;
		private String m_connectionInformation;
		private Boolean m_hasErrors;
		private Boolean m_isEnabled;

		#endregion

		#region Public properties

		/// <summary>
		/// Whether the telemetry has errors or not.
		/// </summary>
		public Boolean HasErrors
		{
			get
			{ return m_hasErrors; }
			protected set
			{ Set( s_hasErrorsPropertyChanged, ref m_hasErrors, value ); }
		}

		/// <summary>
		/// Gets or sets the status on the telemetry.
		/// </summary>
		public virtual Boolean IsEnabled
		{
			get
			{ return m_isEnabled; }
			set
			{ Set( s_isEnabledPropertyChanged, ref m_isEnabled, value ); }
		}

		/// <summary>
		/// Raises the IsEnabled notification without changing the value, for subclasses whose state
		/// changes elsewhere.
		/// </summary>
		protected virtual void OnIsEnabledChanged()
		{
			OnPropertyChanged( s_isEnabledPropertyChanged );
		}

		/// <summary>
		/// Gets the name of the server.
		/// </summary>
		public String Name
		{
			get { return m_name; }
			protected set { Set( s_namePropertyChanged, ref m_name, value ); }
		}

		/// <summary>
		/// A description of the connection information for this server.
		/// </summary>
		public String ConnectionInformation
		{
			get { return m_connectionInformation; }
			protected set { Set( s_connectionInformationPropertyChanged, ref m_connectionInformation, value ); }
		}

		#endregion
	}
}
