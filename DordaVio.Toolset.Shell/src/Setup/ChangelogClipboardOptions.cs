/*
 * Immutable flags that choose which parts of a changelog entry go into clipboard text. All selects
 * every part; TextOnly selects only the text and private text.
 */
namespace DordaVio.Toolset.Shell.Setup
{
    public class ChangelogClipboardOptions
    {
        public ChangelogClipboardOptions(bool version, bool title, bool text, bool privateText,
            bool lastModified)
        {
            Version = version;
            Title = title;
            Text = text;
            PrivateText = privateText;
            LastModified = lastModified;
        }

        public bool Version { get; }

        public bool Title { get; }

        public bool Text { get; }

        public bool PrivateText { get; }

        public bool LastModified { get; }

        public static ChangelogClipboardOptions All { get; } =
            new ChangelogClipboardOptions(true, true, true, true, true);

        /// <summary>
        /// An entry's own copy command uses this, so the version, title and date header lines are
        /// left out.
        /// </summary>
        public static ChangelogClipboardOptions TextOnly { get; } =
            new ChangelogClipboardOptions(false, false, true, true, false);
    }
}
