using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Text;

namespace DordaVio.Toolset.Setups.Backup
{
    /// <summary>
    /// Strongly typed access to the localized strings used by setup backup and restore.
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [DebuggerNonUserCode]
    internal class BackupResources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal BackupResources()
        {
        }

        /// <summary>
        /// Returns the cached resource manager used by this class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("DordaVio.Toolset.Setups.Backup.BackupResources", typeof(BackupResources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's UI culture for lookups through this class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string Error_FailedToCreateBackup => ResourceManager.GetString("Error_FailedToCreateBackup", resourceCulture);

        internal static string Error_FailedToCreateBackupDirectory => ResourceManager.GetString("Error_FailedToCreateBackupDirectory", resourceCulture);

        internal static string Error_FailedToDeleteBackup => ResourceManager.GetString("Error_FailedToDeleteBackup", resourceCulture);

        internal static string Error_FailedToRestoreBackup => ResourceManager.GetString("Error_FailedToRestoreBackup", resourceCulture);

        internal static string Error_InsufficientPermissions => ResourceManager.GetString("Error_InsufficientPermissions", resourceCulture);

        internal static string Error_InvalidFileName => ResourceManager.GetString("Error_InvalidFileName", resourceCulture);

        internal static string Error_InvalidFormat => ResourceManager.GetString("Error_InvalidFormat", resourceCulture);

        internal static string Error_InvalidPath => ResourceManager.GetString("Error_InvalidPath", resourceCulture);

        internal static string Error_IOException => ResourceManager.GetString("Error_IOException", resourceCulture);

        internal static string Error_PathContainsAnInvalidColon => ResourceManager.GetString("Error_PathContainsAnInvalidColon", resourceCulture);

        internal static string Error_PathNotFound => ResourceManager.GetString("Error_PathNotFound", resourceCulture);

        internal static string Error_PathTooLong => ResourceManager.GetString("Error_PathTooLong", resourceCulture);

        internal static string RestoredSetupFileNameFormat => ResourceManager.GetString("RestoredSetupFileNameFormat", resourceCulture);
    }
}
