using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Specifies the location for a <see cref="SetupViewModel"/>'s icon.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class RegisterAppBarIconLocationAttribute : Attribute
    {
        /// <summary>
        /// Instantiates a new instance of the <see cref="RegisterAppBarIconLocationAttribute"/> type.
        /// </summary>
        public RegisterAppBarIconLocationAttribute(Type modelType, string iconLocation)
        {
            // Both arguments are required because the icon cache keys on ModelType and builds a
            // pack path from IconLocation.
            if (modelType == null)
                throw new ArgumentNullException("modelType");
            if (iconLocation == null)
                throw new ArgumentNullException("iconLocation");
            ModelType = modelType;
            // IconLocation is relative to the assembly carrying this attribute; the icon cache
            // prefixes that assembly's short name to form the component path.
            IconLocation = iconLocation;
        }

        /// <summary>
        /// Gets the string representing the location of the icon for the setup view model.
        /// </summary>
        public string IconLocation
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the model type for which this attribute applies.
        /// </summary>
        public Type ModelType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets of sets the name of the icon. If this property is set, the icon is retrieved from an
        /// XAML ResourceDictionary at the specified location. If this property is <c>null</c>, the
        /// icon is loaded as a XAML component at the specified location.
        /// </summary>
        public string IconName
        {
            // Whitespace-only names are trimmed by the icon cache and treated like null, so the
            // location is then loaded as a whole component.
            get;
            set;
        }
    }
}
