/*
 * Root view-model for setup locking. It finds the SetupLockingNode among the given element's
 * ancestors and wraps each configurable node in a configuration view-model, ordered by node name.
 * It also builds a table from model type to every RegisterAppBarIconLocationAttribute in the
 * metadata context. Child view-models call GetAppBarIconBrush with a node type to load icons from
 * that table. For any state or sub-element the root returns itself, labelled with the locking
 * node's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Windows = System.Windows;
using Reflection = System.Reflection;
using GridView = System.Windows.Controls.GridView;
using Controls = System.Windows.Controls;
using Data = System.Windows.Data;
using System.Windows;
using Media = System.Windows.Media;
using System.Globalization;
using DordaVio.Toolset.Setups.Nodes;
using DordaVio.Toolset.Setups.Sensors;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes {
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [DefaultView(typeof(SetupLockingNodeView))]
    public class SetupLockingRootViewModel : ViewModelBase, IRootViewModel {
        private readonly Dictionary<Type, Metadata.AssemblyCustomAttributeInfo> m_appBarIconLocationAttributes
            = new Dictionary<Type, Metadata.AssemblyCustomAttributeInfo>();
        public SetupLockingRootViewModel(ISetupNavigator navigator, SetupElement element) : base(element) {
            if(navigator == null) { throw new ArgumentNullException("navigator"); }
            if(element == null) { throw new ArgumentNullException("element"); }

            // First throws InvalidOperationException when no ancestor is a SetupLockingNode.
            Node = element.GetAncestors(true).OfType<SetupLockingNode>().First();

            List<SetupNodeLockingConfigurationViewModel> configurations = new List<SetupNodeLockingConfigurationViewModel>();
            // Children get this root as parent before the icon table is filled; that works because
            // they only read it later, when their icon brush is requested.
            foreach(SetupNodeLockingConfiguration configuration in Node.ConfigurableNodes.OrderBy(c => c.Node.Name)) {
                configurations.Add(new SetupNodeLockingConfigurationViewModel(configuration, this));
            }
            ConfigurableNodes = configurations;

            // Find all RegisterAppBarIconLocationAttributes.

            var configurationAttributes = MetadataContext.Current.GetAssemblyAttributes(typeof(RegisterAppBarIconLocationAttribute));
            foreach(var assemblyAttributeInfo in configurationAttributes) {
                var attribute = (RegisterAppBarIconLocationAttribute)assemblyAttributeInfo.Attribute;

                // Dictionary.Add throws ArgumentException if two attributes register the same
                // model type.
                m_appBarIconLocationAttributes.Add(attribute.ModelType, assemblyAttributeInfo);
            }
        }

        public SetupLockingNode Node {
            get;
            private set;
        }
        public IEnumerable<SetupNodeLockingConfigurationViewModel> ConfigurableNodes {
            get;
            private set;
        }

        internal Media.DrawingBrush GetAppBarIconBrush(Type setupNodeType) {
            Metadata.AssemblyCustomAttributeInfo attributeInfo;
            // A type with no registration leaves attributeInfo null, which falls back to an empty
            // brush.
            m_appBarIconLocationAttributes.TryGetValue(setupNodeType, out attributeInfo);
            Media.DrawingBrush iconBrush;
            if(attributeInfo == null) {
                iconBrush = new Media.DrawingBrush();
            }
            else {
                var attribute = (RegisterAppBarIconLocationAttribute)attributeInfo.Attribute;
                // Builds a relative component URI: an assembly named "Foo.Icons" with icon
                // location "Icons.xaml" gives "/Foo.Icons;Component/Icons.xaml".
                Uri location = new Uri(string.Format(CultureInfo.InvariantCulture, "/{0};Component/{1}", attributeInfo.Assembly.GetName().Name, attribute.IconLocation), UriKind.Relative);
                // A null or blank icon name means the location itself is loaded as a DrawingBrush;
                // otherwise it names a key inside a resource dictionary.
                string iconKey = (attribute.IconName ?? string.Empty).Trim();

                if(!string.IsNullOrEmpty(iconKey)) {
                    // A new dictionary is created on every call, so each icon request loads the
                    // resource again.
                    Windows.ResourceDictionary dictionary = new Windows.ResourceDictionary() {
                        Source = location
                    };
                    object drawingBrush = dictionary[iconKey];
                    // A missing key gives an empty brush; a resource that is not a DrawingBrush
                    // throws InvalidCastException.
                    iconBrush = (drawingBrush != null ? (Media.DrawingBrush)drawingBrush : new Media.DrawingBrush());
                }
                else { iconBrush = (Media.DrawingBrush)Windows.Application.LoadComponent(location); }
            }

            return iconBrush;
        }

        #region IRootViewModel Members

        /// <summary>
        /// Every state and sub-element maps to this one view-model.
        /// </summary>
        public object GetViewModelForState(object state) {
            return this;
        }
        public void GetViewModelForSubElement(SetupElement element, out object viewModel, out string label) {
            viewModel = this;
            label = this.Node.Name;
        }

        #endregion
    }
}
