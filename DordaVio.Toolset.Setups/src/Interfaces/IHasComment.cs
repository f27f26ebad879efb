using System;

namespace DordaVio.Toolset.Setups.Interfaces
{
    /// <summary>
    /// Represents an implementation that allows the consumer to assign a comment.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public interface IHasComment
    {
        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        String Comment { get; set; }

        /// <summary>
        /// Occurs when <see cref="Comment" /> has changed.
        /// </summary>
        event EventHandler CommentChanged;
    }
}
