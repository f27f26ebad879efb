/*
 * Keeps a filtered, culture-sorted view of the telltale names offered by the context's current
 * telltale service. The constructor subscribes to the context's service-change event, whose
 * handler swaps in the new service and reloads the names through RefreshNames, while a change to
 * the name filter only re-runs the view's filter. A name is shown when the supplied predicate
 * accepts it, the filter matches it and it is not the service's lap, outing or validity telltale.
 * Dispose detaches from the context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using DordaVio.Toolset.ViewModels;
using DordaVio.Toolset.Shell.Watch.Service;

namespace DordaVio.Toolset.Shell.Watch
{
	public class AvailableTelltales : NotifyPropertyChangedBase, IDisposable
	{
		private WatchSectionContext m_context;
		private ITelltaleService m_telltaleService;
		private readonly NameFilter m_filter = new NameFilter();
		private readonly List<string> m_telltaleNames = new List<string>();
		private readonly ListCollectionView m_telltalesCollectionView;
		private readonly Predicate<string> m_telltaleNotSelectedForDisplay;

		internal AvailableTelltales( Predicate<string> telltaleNotSelectedForDisplay, WatchSectionContext context )
		{
			m_context = context;
			m_context.TelltaleServiceChanged += m_context_TelltaleServiceUpdated;
			m_telltaleNotSelectedForDisplay = telltaleNotSelectedForDisplay;
			m_telltaleService = context.TelltaleService;

			// The view wraps m_telltaleNames itself, so RefreshNames must change that list in
			// place; assigning a new list would leave the view showing the old one.
			m_telltalesCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView( m_telltaleNames );
			m_telltalesCollectionView.Filter = IsTelltaleAvailable;
			m_telltalesCollectionView.CustomSort = StringComparer.CurrentCulture;

			m_filter.FilterChanged += ( sender, args ) => m_telltalesCollectionView.Refresh();

			RefreshNames();
		}

		public void Dispose()
		{
			Dispose( true );

			GC.SuppressFinalize( this ); // We are disposed. No need to finalise.
		}

		private void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( m_context != null )
				{
					m_context.TelltaleServiceChanged -= m_context_TelltaleServiceUpdated;
					m_context = null;
				}
			}
		}

		private void m_context_TelltaleServiceUpdated( object sender, EventArgs eventArgs )
		{
			m_telltaleService = m_context.TelltaleService;
			RefreshNames();
		}

		public void RefreshNames()
		{
			m_telltaleNames.Clear();
			m_telltaleNames.AddRange( TelltaleNames );
			// List<string> raises no change notifications, so the view only sees the cleared and
			// refilled names after this explicit Refresh.
			m_telltalesCollectionView.Refresh();
		}

		private bool IsTelltaleAvailable( object item )
		{
			var telltale = (string)item;
			var result = false;

			if( m_telltaleNotSelectedForDisplay( telltale ) && Filter.IsMatch( telltale ) )
			{
				// With no service the name list is empty anyway, so this branch only decides items
				// while a service is being swapped.
				if ( m_telltaleService != null )
				{
					result = telltale != m_telltaleService.LapNumberTelltale
						&& telltale != m_telltaleService.OutingNumberTelltale
						&& telltale != m_telltaleService.ValidityTelltale;
				}
				else
				{
					result = true;
				}
			}

			return result;
		}

		public NameFilter Filter
		{
			get { return m_filter; }
		}

		public ICollectionView Telltales
		{
			get { return m_telltalesCollectionView; }
		}

		public bool HasActiveTelltaleService
		{
			get { return m_telltaleService != null; }
		}

		private IList<string> TelltaleNames
		{
			get
			{
				// Returns a new copy of the keys, so the later Clear on m_telltaleNames never
				// touches the service's dictionary.
				return m_telltaleService != null
					? m_telltaleService.Telltales.Keys.ToList()
					: new List<string>();
			}
		}
	}
}
