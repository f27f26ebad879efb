using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Actions;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups.ViewModels;

namespace DordaVio.Toolset.Shell.Actions
{
    /// <summary>
    /// Lives in the application domain of a device's metadata: makes an action for each action model the metadata
    /// (or this program) registers with a view model, for the device, and the viewer that shows them.
    /// </summary>
    internal sealed class InnerDeviceActionsContext : MarshalByRefObject, IInnerDeviceActionsContext
    {
        private const string s_source = nameof(InnerDeviceActionsContext);

        private readonly ActionsViewerViewModel m_viewer;
        private INativeHandleContract m_actionsViewHandle;

        public InnerDeviceActionsContext(IDevice device, Version minimumToolsetVersion)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            MinimumToolsetVersion = minimumToolsetVersion;
            var actions = new List<Tuple<MetadataAction, Type, AssemblyCustomAttributeInfo>>();
            MetadataContext context = MetadataContext.Current;
            if (context != null)
            {
                List<AssemblyCustomAttributeInfo> iconLocations = context.GetAssemblyAttributes(typeof(RegisterAppBarIconLocationAttribute)).ToList();
                foreach (AssemblyCustomAttributeInfo registration in context.GetAssemblyAttributes(typeof(RegisterMetadataActionViewModelAttribute)))
                {
                    var attribute = (RegisterMetadataActionViewModelAttribute)registration.Attribute;
                    AssemblyCustomAttributeInfo iconLocation = iconLocations.FirstOrDefault(i => ((RegisterAppBarIconLocationAttribute)i.Attribute).ModelType == attribute.ModelType);
                    MetadataAction action = CreateAction(attribute.ModelType, device);
                    if (action != null && iconLocation != null)
                    {
                        actions.Add(Tuple.Create(action, attribute.ViewModelType, iconLocation));
                    }
                }
            }

            m_viewer = new ActionsViewerViewModel(actions);
        }

        /// <summary>
        /// Gets the lowest Toolset version the device's metadata works with.
        /// </summary>
        public Version MinimumToolsetVersion { get; }

        public bool HasActions => m_viewer.Actions.Any();

        public INativeHandleContract ActionsViewHandle
        {
            get
            {
                return m_actionsViewHandle ?? (m_actionsViewHandle = FrameworkElementAdapters.ViewToContractAdapter(new ActionsViewerView { DataContext = m_viewer }));
            }
        }

        /// <summary>
        /// The context lives until its owner disposes it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
            m_viewer.Dispose();
        }

        /// <summary>
        /// Makes the action of a model type for the device: through the type's static Create(IDevice), else its
        /// constructor taking the device; null (logged) when the type offers neither.
        /// </summary>
        private static MetadataAction CreateAction(Type modelType, IDevice device)
        {
            MethodInfo create = modelType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(IDevice) }, null);
            if (create != null && typeof(MetadataAction).IsAssignableFrom(create.ReturnType))
            {
                return (MetadataAction)create.Invoke(null, new object[] { device });
            }

            ConstructorInfo constructor = modelType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IDevice) }, null);
            if (constructor != null)
            {
                return (MetadataAction)constructor.Invoke(new object[] { device });
            }

            Log.Add(Severity.Warning, s_source, "Action model '{0}' cannot be made for a device", modelType.FullName);
            return null;
        }
    }
}
