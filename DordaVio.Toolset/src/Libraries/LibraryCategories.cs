/*
 * Keeps a process-wide registry that maps category GUIDs to a display name and an image.
 * RegisterCategory fills it, and the two lookup methods read it, falling back to a question-mark
 * image and a resource string for GUIDs that were never registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows.Media;

namespace DordaVio.Toolset.Libraries
{
    public static class LibraryCategories
    {
        /// <summary>
        /// The first registration for a GUID wins: a later call with the same GUID passes
        /// validation and is then silently ignored.
        /// </summary>
        public static void RegisterCategory(Guid identifier, string nameInUI, ImageSource image)
        {
            if(String.IsNullOrEmpty(nameInUI))
            {
                throw new ArgumentNullException("nameInUI");
            }
            if(image == null)
            {
                throw new ArgumentNullException("image");
            }
            if(identifier == Guid.Empty)
            {
                throw new ArgumentException("Cannot be an empty GUID.", "identifier");
            }
            // Only the names dictionary is checked, because both dictionaries are filled together
            // and so hold the same keys.
            if(!s_categoryNames.ContainsKey(identifier))
            {
                s_categoryImages.Add(identifier, image);
                s_categoryNames.Add(identifier, nameInUI);
            }
        }

        internal static ImageSource GetImageForCategory(Guid category)
        {
            ImageSource image;
            // Guid.Empty can never be registered, so looking it up always returns this fallback.
            if(!s_categoryImages.TryGetValue(category, out image))
            {
                image = s_imageForUnknownCategory;
            }
            return (image);
        }

        internal static string GetUINameForCategory(Guid category)
        {
            string nameInUI;
            if(!s_categoryNames.TryGetValue(category, out nameInUI))
            {
                nameInUI = s_nameForUnknownCategory;
            }
            return (nameInUI);
        }

        private static readonly Dictionary<Guid, ImageSource> s_categoryImages = new Dictionary<Guid, ImageSource>();
        private static readonly Dictionary<Guid, string> s_categoryNames = new Dictionary<Guid, string>();

        /// <summary>
        /// Loaded once, when the class is first used, from this assembly and shared by every
        /// unknown category.
        /// </summary>
        private static readonly ImageSource s_imageForUnknownCategory = MetadataSpecificApp.LoadImage(Assembly.GetExecutingAssembly(),
            @"Resources\Images\questionmark.png");

        private static readonly string s_nameForUnknownCategory = LibraryResources.UnknownCategoryName;
    }
}
