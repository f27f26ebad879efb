/*
 * A named component listed under a code file's Components, with its own content collection keyed
 * by item type name. Version is read from that collection by type-name key and is null when
 * absent; ComponentValidator treats it as optional.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using DordaVio.DataAccess;

    using System.Windows.Markup;
    using System.Collections.ObjectModel;

    [ContentProperty("Content")]
    public class Component
    {
        /// <summary>
        /// Same key CodeFileContentCollection derives from a Version item, letting the Version
        /// getter find it.
        /// </summary>
        private static readonly string s_versionKey = typeof(Version).Name;

        public Component()
        {
            // Reuses the code file content collection, so a component also holds at most one item
            // per type name.
            this.Content = new CodeFileContentCollection();
        }

        public string Name
        {
            get;
            set;
        }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Public setter required for support of legacy code packages")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public KeyedCollection<string, ICodeFileContent> Content
        {
            get;
            set;
        }

        #region Convenience properties for retreiving specific content

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Version Version
        {
            get
            {
                Version version = null;
                // Checked first because the indexer throws for a missing key.
                if (this.Content.Contains(s_versionKey))
                {
                    version = (Version)this.Content[s_versionKey];
                }

                return version;
            }
        }
        #endregion
    }
}
