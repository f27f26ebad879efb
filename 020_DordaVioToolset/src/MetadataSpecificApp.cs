using System;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Services for the code of a metadata (and of the Toolset) that runs in the application.
    /// </summary>
    public static class MetadataSpecificApp
    {
        /// <summary>
        /// Loads an image that an assembly carries as a WPF resource, by its path in the assembly.
        /// </summary>
        public static ImageSource LoadImage(Assembly assembly, string path)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            var uri = new Uri(string.Format("pack://application:,,,/{0};component/{1}",
                assembly.GetName().Name, path.Replace('\\', '/').TrimStart('/')), UriKind.Absolute);
            var image = new BitmapImage(uri);
            image.Freeze();
            return image;
        }
    }
}
