using System;
using System.Reflection;
using System.Resources;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Names the resource class that holds the labels of an enumeration's members, each under
    /// "&lt;EnumName&gt;_&lt;MemberName&gt;".
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
    public sealed class EnumResourceManagerForLabelsAttribute : Attribute
    {
        public EnumResourceManagerForLabelsAttribute(Type resourceType)
        {
            ResourceType = resourceType ?? throw new ArgumentNullException(nameof(resourceType));
        }

        /// <summary>
        /// Gets the resource class (a generated class with a static ResourceManager property).
        /// </summary>
        public Type ResourceType { get; }

        /// <summary>
        /// Gets the resource manager of <see cref="ResourceType"/>.
        /// </summary>
        public ResourceManager ResourceManager
        {
            get
            {
                var property = ResourceType.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                return (ResourceManager)property?.GetValue(null, null);
            }
        }

        /// <summary>
        /// Gets the label of an enumeration value, or null when the resources hold none.
        /// </summary>
        public string GetLabel(Enum value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            return ResourceManager?.GetString(value.GetType().Name + "_" + value);
        }
    }
}
