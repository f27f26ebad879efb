using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Markup;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Code package information
    /// Contains a list of package supported files.
    /// </summary>
    [ContentProperty("Content")]
    public class CodePackageManifest : ICodePackageManifest
    {
        /// <summary>
        /// Content is keyed by the element's type name, so each of these keys can hold at most one
        /// element of that type.
        /// </summary>
        private static readonly string s_metadataFileKey = typeof(MetadataFile).Name;
        private static readonly string s_codeFilesKey = typeof(CodeFiles).Name;
        private static readonly string s_pcFilesKey = typeof(PCFiles).Name;
        private static readonly string s_breakingChangeKey = typeof(BreakingChange).Name;

        /// <summary>
        /// Create a code package manifest
        /// </summary>
        public CodePackageManifest()
        {
            // Content starts empty, so every typed accessor below returns an empty list or null
            // until elements are added.
            Content = new CodePackageContentCollection();
        }


        /// <summary>
        /// This is the title of the .chppack package, displayed to the user
        /// when importing a package.
        /// </summary>
        /// <remarks>
        /// ~~~
        /// <Title>Simple new components V2</Title>
        /// ~~~
        /// (Required) 
        /// </remarks>
        public string Title { get; set; }

        /// <summary>
        /// Description of the .chppack displayed to the user. It should describe
        /// the .chppack content and include information about any associated that
        /// issue the package is resolving. This description is displayed to the
        /// user when importing a package.
        /// </summary>
        /// <remarks>
        /// ~~~
        /// <Description>
        ///    This package contains the code file used to test the second new
        ///    ways of using the SDK in CHP v2
        /// </Description>
        /// ~~~
        /// (Required) 
        /// </remarks>
        public string Description { get;  set; }

        /// <summary>
        /// The minimum version of the chp backend tool required
        /// </summary>
        public string MinimumToolsetVersion { get; set; }

        /// <summary>
        /// This is disclaimer message is displayed to the user when they attempt to send a .CHPLINK package.
        /// It is there to ensure that users are aware of any risks or warnings before attempting to send
        /// a package.
        /// </summary>
        /// <remarks>
        ///  ~~~
        ///  <PreSendDisclaimerMessage>This CODE file can only be sent once! Please double check that this is the intended CODE file.</PreSendDisclaimerMessage>
        ///  ~~~
        /// (Optional. Defaults to null)
        /// </remarks>
        [DefaultValue(null)]
        public string PreSendDisclaimerMessage { get; set; }

        /// <summary>
        /// Some systems are unable to receive the entire contents of the CODE file under delta programming certain faults.
        /// When operating such a system, it may be necessary to send the .CHPLINK package again and this should not cause chp to error.
        /// This property configures the duration that chp will expect to receive the next CODE file block and it is important to not change any
        /// code resident in the ECU during this period. 
        /// This property MUST have a value between 0 and 600.
        /// When the value is 0 the time chp will wait is calculated automatically based on the current number of messages in the
        /// vehicle bus and the size of the CODE file data total.
        /// </summary>
        /// <remarks>
        ///  ~~~
        ///  <SendTimeoutSeconds>60</SendTimeoutSeconds>
        ///  ~~~
        /// (Optional. Defaults to 0)
        /// </remarks>
        [DefaultValue(0)]
        public int SendTimeoutSeconds { get; set; }

        /// <summary>
        /// This is message is displayed to the user for the duration of the configured <see cref="SendTimeoutSeconds" />.
        /// It is there to ensure that users are aware of any risks or warnings before attempting to send a package that
        /// specifies a non-zero send timeout.
        /// </summary>
        /// <remarks>
        ///  ~~~
        ///  <SendTimeoutMessage>DO NOT enable the ignition during this time.</SendTimeoutMessage>
        ///  ~~~
        /// (Optional. Defaults to null)
        /// </remarks>
        [DefaultValue(null)]
        public string SendTimeoutMessage { get; set; }

        /// <summary>
        /// This container holds all the manifest content elements including code files,
        /// project files and updater files.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public KeyedCollection<string, ICodePackageContent> Content { get; set; }

        /// <summary>
        /// CodeFile information.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IList<ICodeFile> CodeFiles
        {
            // Built anew on each read; changes made to Content later are not reflected in a list
            // that was already returned.
            get
            {
                List<ICodeFile> files = new List<ICodeFile>();

                // With no CodeFiles element present, an empty list is returned, never null.
                if (Content.Contains(s_codeFilesKey))
                {
                    CodeFiles container = (CodeFiles)Content[s_codeFilesKey];
                    // The cast throws if the container holds anything other than CodeFile.
                    foreach (CodeFile codeFile in container.Content)
                    {
                        files.Add(codeFile);
                    }
                }

                // The wrapper is read-only, so callers cannot add to Content through this list.
                return new ReadOnlyCollection<ICodeFile>(files);
            }
        }

        /// <summary>
        /// PCFile information.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IList<IPCFile> PCFiles
        {
            get
            {
                List<IPCFile> files = new List<IPCFile>();

                // With no PCFiles element present, an empty list is returned, never null.
                if (Content.Contains(s_pcFilesKey))
                {
                    PCFiles container = (PCFiles)Content[s_pcFilesKey];
                    foreach (PCFile pcFile in container.Content)
                    {
                        files.Add(pcFile);
                    }
                }

                // Read-only snapshot; Add through IList throws NotSupportedException.
                return new ReadOnlyCollection<IPCFile>(files);
            }
        }

        /// <summary>
        /// MetadataFile containing the path to the JSON files containing the device names and priority CODE
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IMetadataFile MetadataFile
        {
            get
            {
                IMetadataFile metadataFile = null;
                // Null means no metadata element is present; the validator treats that case
                // separately from an empty path.
                if (Content.Contains(s_metadataFileKey))
                {
                    metadataFile = (IMetadataFile)Content[s_metadataFileKey];
                }
                return metadataFile;
            }
        }

        /// <summary>
        /// BreakingChange container which may indicate a breaking change has occured during this update
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IBreakingChange BreakingChange
        {
            get
            {
                IBreakingChange breakingChange = null;
                // Null means no breaking change is declared.
                if (Content.Contains(s_breakingChangeKey))
                {
                    breakingChange = (IBreakingChange)Content[s_breakingChangeKey];
                }
                return breakingChange;
            }
        }
    }
}
