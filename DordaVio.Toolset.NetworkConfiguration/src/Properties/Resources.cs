namespace DordaVio.Toolset.NetworkConfiguration.Properties
{
    /// <summary>
    /// Localized resources.
    /// </summary>
    internal partial class Resources
    {
        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // This lazy creation is not locked; two threads could each build a manager, which
                // the last write simply replaces.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DordaVio.Toolset.NetworkConfiguration.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all
        /// resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            // A null Culture means lookups fall back to the current thread's UI culture.
            get { return resourceCulture; }

            set { resourceCulture = value; }
        }
    }
}
