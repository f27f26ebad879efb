/*
 * Describes one code file in a code package: its path, section, display name, and an optional
 * ancillary device and port. It also holds a keyed collection of content items. The Version and
 * Components getters look up that collection by the simple name of their own type. That is the key
 * CodeFileContentCollection derives from each item's runtime type, so a missing item yields null
 * rather than an exception. ContentProperty sends XAML child elements into Content.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    
    using DordaVio.DataAccess;
    using DordaVio.Diagnostics;

    using System.Windows.Markup;
    using System.Collections.ObjectModel;

    [ContentProperty("Content")]
    [DebuggerDisplay("DisplayName = {DisplayName}")]
    public class CodeFile : ICodeFile
    {
        /// <summary>
        /// Matches the key CodeFileContentCollection gives an item whose runtime type is exactly
        /// Version; an item of a subclass would be stored under the subclass's name and not be
        /// found here.
        /// </summary>
        private static readonly String s_versionKey = typeof(Version).Name;

        private static readonly String s_componentsCollectionKey = typeof(Components).Name;

        public CodeFile()
        {
            // Starts with the type-name-keyed collection; because the setter is public, a
            // replacement collection may key its items differently and break the getters below.
            this.Content = new CodeFileContentCollection();
        }

        public string Path
        {
            get;
            set;
        }

        public string Section
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public string AncillaryDevice
        {
            get;
            set;
        }

        /// <summary>
        /// CodeFileValidator reports a nonzero Port as critical when AncillaryDevice is empty, so 0
        /// stands for no port.
        /// </summary>
        public int Port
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
                // Contains is checked first because the KeyedCollection indexer throws
                // KeyNotFoundException for an absent key.
                if (this.Content.Contains(s_versionKey))
                {
                    version = (Version)this.Content[s_versionKey];
                }

                return version;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Components Components
        {
            get
            {
                Components comps = null;
                // Components is optional content, so a code file without it returns null here.
                if (this.Content.Contains(s_componentsCollectionKey))
                {
                    comps = (Components)this.Content[s_componentsCollectionKey];
                }

                return comps;
            }
        }
        #endregion
    }
}
