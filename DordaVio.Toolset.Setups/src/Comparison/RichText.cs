namespace DordaVio.Toolset.Setups.Comparison
{
    /// <summary>
    /// Defines a block of formatted text (e.g. a description) in the report, compared as a whole.
    /// </summary>
    public class RichText
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RichText"/> class.
        /// </summary>
        /// <param name="text">The text.</param>
        public RichText(string text)
        {
            Text = text ?? string.Empty;
        }

        /// <summary>
        /// Gets the text.
        /// </summary>
        public string Text { get; }

        /// <inheritdoc />
        public override string ToString() => Text;
    }
}
