using System.ComponentModel;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// Version information element, which every CODE file must have.
    /// This element adds the ability for the manifest to describe the version of the CODE file in question.
    /// The version number string can be a value determined from a value from the CODE file or created for
    /// the programmers use. The Version string may also represent a CODE file timestamp (which does not need
    /// the day/month format resolved) or a CRC checksum.
    /// There are two attributes which are optional elements, which shall allow future extension
    /// of this element. 
    /// Description is intended as a free-text string to describe the contents or source of the Version
    /// string. If this element is not used the version string shall be displayed directly in the audit.
    /// </summary>
    public class Version : ICodeFileContent
    {
        /// <summary>
        /// Optional free-text string to describe the origins of the Version Number string
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// string to identify the version of the CODE file in the project. Note this is not the
        /// version of the package, merely the CODE.
        /// Note: Number and MatchPattern are mutually exclusive
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// The regular expression to be used when matching audits to versions
        /// </summary>
        /// <remarks>
        /// Added at 4.7
        /// </remarks>
        public string MatchPattern { get; set; }

        /// <summary>
        /// Gets the presented version description string in the UI
        /// </summary>
        public string DisplayDescription 
        {
            // Falls back to Number when Description is null; an empty Description is returned as
            // is, without falling back.
            get { return Description ?? Number;}
        }
    }
}
