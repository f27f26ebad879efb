// A stand-in for the code completion repository base of the QWhale syntax editor (the editor library is not served
// by any registry): a parser's repository derives from it and says which members fit at a node of its syntax tree.

using System.Drawing;

namespace QWhale.Syntax.CodeCompletion
{
    public abstract class CodeCompletionRepository : ICodeCompletionRepository
    {
        protected CodeCompletionRepository(bool caseSensitive, ISyntaxTree syntaxTree)
        {
            CaseSensitive = caseSensitive;
            SyntaxTree = syntaxTree;
        }

        /// <summary>Whether member names are told apart by case.</summary>
        public bool CaseSensitive { get; private set; }

        /// <summary>The tree whose nodes the repository is asked about.</summary>
        public ISyntaxTree SyntaxTree { get; private set; }

        public abstract object GetMemberType(string text, ISyntaxNode node, ref string name, ref Point startPoint, ref Point endPoint, out CodeCompletionScope scope);

        public abstract object GetMethodType(string text, ISyntaxNode node, ref string name, ref Point startPoint, ref Point endPoint, out int paramIndex, out int paramCount, out CodeCompletionScope scope);

        public abstract void FillMember(IListMembers members, object member, string name, CodeCompletionScope scope);

        public abstract void FillMembers(ISyntaxNode node, Point point, IListMembers members, object member, string name, CodeCompletionScope scope, ref int selectedIndex);
    }
}
