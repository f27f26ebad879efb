/*
 * Resolves and memoizes one DrawingBrush icon per setup node type. During static initialization,
 * every assembly-level RegisterAppBarIconLocationAttribute is collected into a dictionary keyed by
 * its ModelType. GetIconBrush looks a type up there and loads its brush once from a component URI
 * in the declaring assembly, either as a named entry of a ResourceDictionary or as a whole loaded
 * XAML component, then stores the result. Unregistered types, and named entries that are missing,
 * get a shared empty brush, so each type is resolved only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DordaVio.Diagnostics;
using DordaVio.Toolset.Metadata;

namespace DordaVio.Toolset.Setups.ViewModels
{
    /// <summary>
    /// Provides a caching mechanism for setup application bar icons.
    /// </summary>
    public static class SetupNodeIconCache
    {
        private const string s_source = "SetupNodeCache";
        /// <summary>
        /// Filled during static initialization, so a failure inside CreateIconAttributeCache
        /// surfaces as a type initialization error on first use of the class.
        /// </summary>
        private static readonly Dictionary<Type, AssemblyCustomAttributeInfo> s_appBarIconLocationAttributes = CreateIconAttributeCache();
        private static readonly Dictionary<Type, DrawingBrush> s_nodeBrushCache = new Dictionary<Type, DrawingBrush>();
        /// <summary>
        /// Cached for unregistered types so later lookups hit s_nodeBrushCache instead of searching
        /// again; callers receive this brush, never null.
        /// </summary>
        private static readonly DrawingBrush s_nullBrush = new DrawingBrush();

        /// <summary>
        /// Gets a <see cref="DrawingBrush"/> for the specified node type.
        /// </summary>
        /// <param name="setupNodeType">
        /// A <see cref="Type"/> to find an icon for.
        /// </param>
        /// <returns>
        /// A <see cref="DrawingBrush"/> if the specified type has an icon
        /// registered with the <see cref="RegisterAppBarIconLocationAttribute"/>
        /// type and <c>null</c> otherwise.
        /// </returns>
        public static DrawingBrush GetIconBrush(Type setupNodeType)
        {
            if (setupNodeType == null)
                throw new ArgumentNullException("setupNodeType");
            DrawingBrush iconBrush;
            if (!s_nodeBrushCache.TryGetValue(setupNodeType, out iconBrush))
            {
                AssemblyCustomAttributeInfo attributeInfo;
                if (s_appBarIconLocationAttributes.TryGetValue(setupNodeType, out attributeInfo))
                {
                    var iconAttribute = (RegisterAppBarIconLocationAttribute)attributeInfo.Attribute;
                    // Builds a relative component URI: assembly name "Foo" and location
                    // "Icons/A.xaml" give "/Foo;Component/Icons/A.xaml".
                    var iconUri = new Uri(string.Format(CultureInfo.InvariantCulture, "/{0};Component/{1}",
                                                        attributeInfo.Assembly.GetName().Name, iconAttribute.IconLocation), UriKind.Relative);
                    // A null or whitespace-only name falls through to loading the whole component
                    // as the brush.
                    var iconName = (iconAttribute.IconName ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(iconName))
                    {
                        var resourceDictionary = new ResourceDictionary()
                        {
                            Source = iconUri,
                        };
                        var item = resourceDictionary[iconName];
                        // A missing key yields the empty brush; an entry that is not a
                        // DrawingBrush makes the cast throw before caching, so the next call tries
                        // again.
                        iconBrush = item != null ? (DrawingBrush)item : s_nullBrush;
                    }
                    else
                    {
                        iconBrush = (DrawingBrush)Application.LoadComponent(iconUri);
                    }
                    Log.Add(Severity.Info, s_source, "Cached icon for: " + setupNodeType.Name);
                }
                else
                {
                    iconBrush = s_nullBrush;
                    Log.Add(Severity.Info, s_source, "Cached null icon for: " + setupNodeType.Name);
                }
                // Add is reached only after TryGetValue missed, so the key is new here.
                s_nodeBrushCache.Add(setupNodeType, iconBrush);
            }
            return iconBrush;
        }

        private static Dictionary<Type, AssemblyCustomAttributeInfo> CreateIconAttributeCache()
        {
            var cache = new Dictionary<Type, AssemblyCustomAttributeInfo>();
            var attributes = MetadataContext.Current.GetAssemblyAttributes(typeof(RegisterAppBarIconLocationAttribute));
            foreach (var attribute in attributes)
            {
                var cacheAttribute = (RegisterAppBarIconLocationAttribute)attribute.Attribute;
                // Add throws if two registrations name the same ModelType.
                cache.Add(cacheAttribute.ModelType, attribute);
            }
            return cache;
        }
    }
}
