using System;
using System.Windows;
using System.AddIn.Pipeline;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Actions
{
    /// <summary>
    /// The actions page: the actions of the active device, made in its metadata's application domain whenever the
    /// active device changes.
    /// </summary>
    public sealed class ActionsViewModel : DisposableNotifyPropertyChangedBase
    {
        private const string s_source = nameof(ActionsViewModel);

        private readonly ICommsManager m_commsManager;
        private readonly MetadataCache m_metadataCache;
        private IInnerDeviceActionsContext m_innerContext;
        private FrameworkElement m_actionsView;

        public ActionsViewModel(ICommsManager commsManager, MetadataCache metadataCache)
        {
            m_commsManager = commsManager ?? throw new ArgumentNullException(nameof(commsManager));
            m_metadataCache = metadataCache ?? throw new ArgumentNullException(nameof(metadataCache));
            m_commsManager.ActiveDeviceChanged += CommsManager_ActiveDeviceChanged;
            UpdateActions();
        }

        /// <summary>
        /// Gets whether the active device has actions.
        /// </summary>
        public bool HasActions => m_innerContext?.HasActions == true;

        /// <summary>
        /// Gets the view of the actions of the active device; null when it has none.
        /// </summary>
        public FrameworkElement ActionsView
        {
            get
            {
                if (m_actionsView == null && HasActions)
                {
                    m_actionsView = FrameworkElementAdapters.ContractToViewAdapter(m_innerContext.ActionsViewHandle);
                }

                return m_actionsView;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_commsManager.ActiveDeviceChanged -= CommsManager_ActiveDeviceChanged;
                ReleaseContext();
            }
        }

        private void CommsManager_ActiveDeviceChanged(object sender, EventArgs e)
        {
            UpdateActions();
        }

        private void UpdateActions()
        {
            ReleaseContext();
            IDevice device = m_commsManager.ActiveDevice;
            if (device?.MetadataKey != null)
            {
                try
                {
                    m_innerContext = InnerDeviceActionsContextFactory.CreateInnerContext(device, m_metadataCache);
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is System.Collections.Generic.KeyNotFoundException || ex is InvalidOperationException)
                {
                    Log.Add(s_source, ex);
                }
            }

            OnPropertyChanged(nameof(HasActions));
            OnPropertyChanged(nameof(ActionsView));
        }

        private void ReleaseContext()
        {
            m_actionsView = null;
            m_innerContext?.Dispose();
            m_innerContext = null;
        }
    }
}
