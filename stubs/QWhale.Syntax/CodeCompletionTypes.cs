// A stand-in for the code completion types of the QWhale syntax editor (the editor library is not served by any
// registry): what a parser is asked for (a member list, parameter information), the list of members it answers with,
// and the repository that knows the members.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace QWhale.Syntax
{
    /// <summary>What completion is asked for.</summary>
    public enum CodeCompletionType
    {
        None,

        /// <summary>A character was typed; the parser decides whether it opens a member list.</summary>
        Context,

        /// <summary>The list of members that fit at the position.</summary>
        All,

        /// <summary>The parameters of the function or operator at the position.</summary>
        ParameterInfo,
    }

    /// <summary>How far the text that completion replaces reaches.</summary>
    public enum CodeCompletionScope
    {
        Line,
    }

    [Flags]
    public enum MemberAttribute
    {
        None = 0,
        Static = 1,
    }

    public static class SyntaxConsts
    {
        /// <summary>Opens bold text in a member's parameter text.</summary>
        public const string DefaultBoldTag = "<b>";

        /// <summary>Closes bold text in a member's parameter text.</summary>
        public const string DefaultBoldEndTag = "</b>";
    }

    /// <summary>One parameter of a member.</summary>
    public class ParameterMember
    {
        public string Name { get; set; }

        public string Text { get; set; }

        public string Description { get; set; }
    }

    public class ParameterMembers : List<ParameterMember>
    {
    }

    /// <summary>One entry of a completion list.</summary>
    public class ListMember
    {
        private string m_description;
        private string m_displayText;

        public ListMember()
        {
            CurrentParamIndex = -1;
        }

        /// <summary>The text put into the source when the member is chosen.</summary>
        public string Name { get; set; }

        /// <summary>The text shown in the list (the name unless set).</summary>
        public string DisplayText
        {
            get { return m_displayText ?? Name; }
            set { m_displayText = value; }
        }

        public virtual string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        public ParameterMembers Parameters { get; set; }

        /// <summary>The parameter the caret is in (-1: none).</summary>
        public int CurrentParamIndex { get; set; }

        public int ImageIndex { get; set; }

        public int MemberType { get; set; }

        public MemberAttribute Attributes { get; set; }

        /// <summary>The parameter list as shown in parameter information.</summary>
        public virtual string GetParamText(bool useHtmlFormatting)
        {
            if (Parameters == null)
                return string.Empty;
            var texts = new List<string>();
            for (int i = 0; i < Parameters.Count; i++)
            {
                var text = Parameters[i].Text ?? Parameters[i].Name;
                texts.Add(useHtmlFormatting && i == CurrentParamIndex ? SyntaxConsts.DefaultBoldTag + text + SyntaxConsts.DefaultBoldEndTag : text);
            }
            return "(" + string.Join(", ", texts) + ")";
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }

    /// <summary>The members a completion list offers.</summary>
    public interface IListMembers : IEnumerable<ListMember>
    {
        int Count { get; }

        ListMember this[int index] { get; }

        /// <summary>The pictures the members' ImageIndex points into.</summary>
        ImageList Images { get; set; }

        bool ShowDescriptions { get; set; }

        void Add(ListMember member);

        void Clear();
    }

    public class ListMembers : IListMembers
    {
        private readonly List<ListMember> m_members = new List<ListMember>();

        public ListMembers()
        {
            ShowDescriptions = true;
        }

        public int Count
        {
            get { return m_members.Count; }
        }

        public ListMember this[int index]
        {
            get { return m_members[index]; }
        }

        public ImageList Images { get; set; }

        public bool ShowDescriptions { get; set; }

        public void Add(ListMember member)
        {
            m_members.Add(member);
        }

        public void Clear()
        {
            m_members.Clear();
        }

        public IEnumerator<ListMember> GetEnumerator()
        {
            return m_members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A request for completion and, once answered, the answer.</summary>
    public class CodeCompletionArgs : EventArgs
    {
        public CodeCompletionType CompletionType { get; set; }

        /// <summary>The character typed (for <see cref="CodeCompletionType.Context"/>).</summary>
        public char KeyChar { get; set; }

        /// <summary>The members offered.</summary>
        public IListMembers Provider { get; set; }

        /// <summary>Whether the list is to be shown.</summary>
        public bool NeedShow { get; set; }

        /// <summary>Start of the text a chosen member replaces.</summary>
        public Point StartPosition { get; set; }

        /// <summary>End of the text a chosen member replaces.</summary>
        public Point EndPosition { get; set; }

        /// <summary>The member selected at first (-1: none).</summary>
        public int SelIndex { get; set; }
    }

    /// <summary>Knows which members fit where in a syntax tree.</summary>
    public interface ICodeCompletionRepository
    {
        /// <summary>What kind of member fits at the node; may narrow the name typed so far and the text to replace.</summary>
        object GetMemberType(string text, ISyntaxNode node, ref string name, ref Point startPoint, ref Point endPoint, out CodeCompletionScope scope);

        /// <summary>The function or operator the node is a parameter of, with the parameter's index and count.</summary>
        object GetMethodType(string text, ISyntaxNode node, ref string name, ref Point startPoint, ref Point endPoint, out int paramIndex, out int paramCount, out CodeCompletionScope scope);

        /// <summary>Fills the list with the method that <see cref="GetMethodType"/> found.</summary>
        void FillMember(IListMembers members, object member, string name, CodeCompletionScope scope);

        /// <summary>Fills the list with the members of the kind that <see cref="GetMemberType"/> found.</summary>
        void FillMembers(ISyntaxNode node, Point point, IListMembers members, object member, string name, CodeCompletionScope scope, ref int selectedIndex);
    }
}
