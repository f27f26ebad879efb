/*
 * Wraps a setup node for display, exposing its name, an icon brush looked up by the node's runtime
 * type, and a flag for whether the navigation service's current element is that node or lies
 * beneath it. The constructor subscribes to the service's CurrentElementChanged event and computes
 * the flag once, and every event recomputes it. Dispose unsubscribes and clears both references.
 * The NavigateToElement command hands its element to the service.
 */
using System.Windows.Media;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.ViewModels;
using DordaVio.Toolset.ViewModels;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DordaVio.Toolset.Shell.Setup
{
	public class SetupNodeSummaryViewModel : NotifyPropertyChangedBase, IDisposable
	{

		/// <summary>
		/// Null arguments throw before anything subscribes.
		/// </summary>
		public SetupNodeSummaryViewModel(SetupNode node, INavigationService service) {
			if( node == null ) { throw new ArgumentNullException("node"); }
			if (service == null) { throw new ArgumentNullException("service"); }
			Node = node;
			m_navigationService = service;
			NavigateToElement = new RequiredParameterCommand<SetupElement>(OnNavigateToElement);
			m_navigationService.CurrentElementChanged += m_navigationService_CurrentElementChanging;
			// Sets the flag before the first event so bindings start with a correct value.
			UpdateIsCurrentElementWithin();
		}


		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if(disposing) {
				Node = null;
				if (m_navigationService != null) {
					// The null check lets Dispose run more than once.
					m_navigationService.CurrentElementChanged -= m_navigationService_CurrentElementChanging;
					m_navigationService = null;
				}
			}
		}

		/// <summary>
		/// One shared instance is reused for every notification.
		/// </summary>
		private static readonly PropertyChangedEventArgs s_isCurrentElementWithinChanged = new PropertyChangedEventArgs("IsCurrentElementWithin");

		public string			Name				{ get { return Node.Name; } }

		public DrawingBrush		AppBarIconBrush		{ get { return SetupNodeIconCache.GetIconBrush(Node.GetType()); } }

		public bool				IsCurrentElementWithin {
			get { return m_isCurrentElementWithin; }
			private set { Set(s_isCurrentElementWithinChanged, ref m_isCurrentElementWithin, value); }
		}
		bool m_isCurrentElementWithin;

		public SetupNode		Node				{ get; private set; }
		public bool				IsFavoritesDivider	{ get; set; }

		private void m_navigationService_CurrentElementChanging(object sender, EventArgs e) {
			UpdateIsCurrentElementWithin();
		}

		private void UpdateIsCurrentElementWithin() {
			var currentElement = m_navigationService.CurrentElement;
			if( currentElement != null ) {
				// A RootFolder counts only when it is itself current. For root R with a current
				// element inside R, the flag is false, while any other node is true for itself or
				// a descendant.
				if (Node is RootFolder) {
					IsCurrentElementWithin = currentElement.Equals(Node);
				} else {
					IsCurrentElementWithin = currentElement.Equals(Node) || currentElement.IsDescendentOf(Node);
				}
			} else {
				// With no current element, no node is within.
				IsCurrentElementWithin = false;
			}
		} 

		#region NavigateToElement
		public IParameterCommand<SetupElement> NavigateToElement { get; }
		private void OnNavigateToElement(SetupElement element) {
			m_navigationService.NavigateTo(element);
		}
		#endregion

		private INavigationService m_navigationService;
	}
}
