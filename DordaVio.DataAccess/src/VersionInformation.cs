/*
 * Asks the native library for the path of a file, reads that file's version resource and returns
 * it, or returns null when no path comes back.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.Security.Permissions;


namespace DordaVio.DataAccess
{
	/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/VersionInformationTypes/VersionInformation/Docs/*'/>
    public sealed unsafe class VersionInformation
    {
		/// <include file='DataAccessDocumentation.xml' path='DataAccessDocs/VersionInformationTypes/VersionInformation/StaticMethods/GetVersionInformation/*'/>
		public static FileVersionInfo GetVersionInformation()
		{
			FileVersionInfo versionInformation = null;

			char * pszVersionPath = CTelemetryIdNative.GetVersionInformationPath();
			
			if ( pszVersionPath != null )
			{
                String fileName = new string(pszVersionPath);
				versionInformation = FileVersionInfo.GetVersionInfo( fileName );
				// The native string is freed only after it has been copied into fileName and used.
				CTelemetryIdNative.DeleteString(pszVersionPath );
			}
			return versionInformation;
		}
    }
}
