/*
 * Holds a code file version's description, number and match pattern, and displays the description
 * when one is set or the number otherwise.
 */
namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    public class Version : ICodeFileContent
    {
        #region Public Properties

        public string Description { get; set; }

        public string Number { get; set; }

        public string MatchPattern { get; set; }

        public string DisplayDescription { get { return Description ?? Number; } }

        #endregion
    }
}
