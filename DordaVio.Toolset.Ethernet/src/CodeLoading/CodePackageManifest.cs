/*
 * Root of a code package description: title, description, minimum toolset version and optional
 * send settings, plus a keyed content collection. CodeFiles and MetadataFile read that collection
 * by type-name key, the same key CodePackageContentCollection derives from each item. A missing
 * CodeFiles container yields an empty list, and a missing metadata file yields null.
 * CodePackageManifestValidator checks all of these values.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using DordaVio.DataAccess;
    using System.Windows.Markup;

    [ContentProperty("Content")]
    public class CodePackageManifest : ICodePackageManifest
    {
        /// <summary>
        /// Same key CodePackageContentCollection gives a MetadataFile item, so the MetadataFile
        /// getter finds it.
        /// </summary>
        private static readonly string s_metadataFileKey = typeof(MetadataFile).Name;

        // Everything else is a list of CodeFile, so we wrap CodeFile inside CodeFiles for
        // the content collection child.
        private static readonly String s_codeFilesKey = typeof(CodeFiles).Name;

        public CodePackageManifest()
        {
            this.Content = new CodePackageContentCollection();
        }

        public string Title
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Kept as text; the validator parses it and compares it with 4.7 to decide which send
        /// properties are allowed.
        /// </summary>
        public string MinimumToolsetVersion
        {
            get;
            set;
        }

        [DefaultValue(null)]
        public string PreSendDisclaimerMessage
        {
            get;
            set;
        }

        /// <summary>
        /// 0 means unset: below toolset 4.7 any nonzero value is critical, and from 4.7 on, values
        /// over 600 draw a warning.
        /// </summary>
        [DefaultValue(0)]
        public int SendTimeoutSeconds
        {
            get;
            set;
        }

        [DefaultValue(null)]
        public string SendTimeoutMessage
        {
            get;
            set;
        }

        #region Containment members
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Public setter required for support of legacy code packages")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public KeyedCollection<string, ICodePackageContent> Content
        {
            get;
            set;
        }

        /// <summary>
        /// Builds a new read-only snapshot on every access, so callers cannot change the package
        /// through it, and later edits to Content are not reflected in an earlier snapshot. With no
        /// CodeFiles container the result is empty, never null.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IList<ICodeFile> CodeFiles
        {
            get
            {
                var codeFiles = new List<ICodeFile>();
                if (this.Content.Contains(s_codeFilesKey))
                {
                    var codeFilesContainer = (CodeFiles)this.Content[s_codeFilesKey];
                    foreach (CodeFile codeFile in codeFilesContainer.Content)
                    {
                        codeFiles.Add((ICodeFile)codeFile);
                    }
                }

                return new ReadOnlyCollection<ICodeFile>(codeFiles);
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IMetadataFile MetadataFile
        {
            get
            {
                // Stays null when Content has no MetadataFile entry; the validator then requires
                // one only if some code file has Section "CODE".
                IMetadataFile metadataFile = null;
                if (this.Content.Contains(s_metadataFileKey))
                {
                    metadataFile = (IMetadataFile)this.Content[s_metadataFileKey];
                }

                return metadataFile;
            }
        }
        #endregion
    }
}
