// A stand-in for the lexer scheme of the QWhale syntax editor (the editor library is not served by any registry).
// A scheme names the styles text is highlighted in and the states a lexer moves through; both are known by name and
// used by their index (their place in the scheme). It is read from XML:
//   <LexScheme Name="...">
//     <Styles><Style Name="number" ForeColor="Teal" FontStyle="Bold" /> ...</Styles>
//     <States><State Name="normal" /> ...</States>
//   </LexScheme>

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace QWhale.Syntax.Lexer
{
    /// <summary>A style that text can be highlighted in.</summary>
    public interface ILexStyle
    {
        int Index { get; }

        string Name { get; }

        Color ForeColor { get; }

        FontStyle FontStyle { get; }
    }

    /// <summary>A state of a lexer.</summary>
    public interface ILexState
    {
        int Index { get; }

        string Name { get; }
    }

    /// <summary>The styles of a scheme, in scheme order.</summary>
    public interface ILexStyles : IEnumerable<ILexStyle>
    {
        int Count { get; }

        ILexStyle this[int index] { get; }

        /// <summary>The style of that name, or null.</summary>
        ILexStyle FindLexStyle(string name);
    }

    /// <summary>The states of a scheme, in scheme order.</summary>
    public interface ILexStates : IEnumerable<ILexState>
    {
        int Count { get; }

        ILexState this[int index] { get; }

        /// <summary>The state of that name, or null.</summary>
        ILexState FindLexState(string name);
    }

    /// <summary>A lexer scheme: its styles and states.</summary>
    public interface ILexScheme
    {
        string Name { get; }

        ILexStyles Styles { get; }

        ILexStates States { get; }
    }

    /// <summary>A lexer scheme read from XML.</summary>
    public class LexScheme : ILexScheme
    {
        private readonly LexStyles m_styles = new LexStyles();
        private readonly LexStates m_states = new LexStates();

        public string Name { get; private set; }

        public ILexStyles Styles
        {
            get { return m_styles; }
        }

        public ILexStates States
        {
            get { return m_states; }
        }

        /// <summary>Replaces the scheme by the one the XML text describes.</summary>
        public void LoadFromXml(string xml)
        {
            var root = XDocument.Parse(xml).Root;
            if (root == null || root.Name.LocalName != "LexScheme")
                throw new FormatException("A lexer scheme's root element is LexScheme.");

            Name = (string)root.Attribute("Name");
            m_styles.Items.Clear();
            m_states.Items.Clear();
            foreach (var style in root.Elements("Styles").Elements("Style"))
            {
                var foreColor = (string)style.Attribute("ForeColor");
                var fontStyle = (string)style.Attribute("FontStyle");
                m_styles.Items.Add(new LexStyle(
                    m_styles.Items.Count,
                    RequiredName(style),
                    string.IsNullOrEmpty(foreColor) ? Color.Empty : ColorTranslator.FromHtml(foreColor),
                    string.IsNullOrEmpty(fontStyle) ? FontStyle.Regular : (FontStyle)Enum.Parse(typeof(FontStyle), fontStyle, true)));
            }

            foreach (var state in root.Elements("States").Elements("State"))
            {
                m_states.Items.Add(new LexState(m_states.Items.Count, RequiredName(state)));
            }
        }

        private static string RequiredName(XElement element)
        {
            var name = (string)element.Attribute("Name");
            if (string.IsNullOrEmpty(name))
                throw new FormatException(string.Format(CultureInfo.InvariantCulture, "A scheme's {0} needs a Name.", element.Name.LocalName));
            return name;
        }

        private sealed class LexStyle : ILexStyle
        {
            public LexStyle(int index, string name, Color foreColor, FontStyle fontStyle)
            {
                Index = index;
                Name = name;
                ForeColor = foreColor;
                FontStyle = fontStyle;
            }

            public int Index { get; private set; }

            public string Name { get; private set; }

            public Color ForeColor { get; private set; }

            public FontStyle FontStyle { get; private set; }
        }

        private sealed class LexState : ILexState
        {
            public LexState(int index, string name)
            {
                Index = index;
                Name = name;
            }

            public int Index { get; private set; }

            public string Name { get; private set; }
        }

        private sealed class LexStyles : List<ILexStyle>, ILexStyles
        {
            public List<ILexStyle> Items
            {
                get { return this; }
            }

            public ILexStyle FindLexStyle(string name)
            {
                return this.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        private sealed class LexStates : List<ILexState>, ILexStates
        {
            public List<ILexState> Items
            {
                get { return this; }
            }

            public ILexState FindLexState(string name)
            {
                return this.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
