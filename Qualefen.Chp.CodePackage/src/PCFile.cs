using System.Diagnostics;
using System.Windows.Markup;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// PC File information element. These elements are not used during flashing however each CODE file in the package
    /// should reference one. 
    /// </summary>
    /// <remarks>
    /// Multiple PCFile elements are supported however only
    /// the first PCFile element listed is used. The others are available if future
    /// extensions of PC File properties are anticipated.
    /// </remarks>
    [ContentProperty("Content")]
    [DebuggerDisplay("DisplayName = {DisplayName}")]
    public class PCFile : IPCFile, ICodePackageContent
    {
        /// <summary>
        /// File system path of the PC file to be used on the PC.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// This is the displayed name of the link listed in the PC File selection screen within the tool.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Enumeration string which indicates to ChP what shall be done with the PC File. The supported
        /// enumerations are:
        /// LaunchWithDefaultProgram
        /// </summary>
        public string Verb { get; set; }
    }
}
