using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace DordaVio.Toolset.Shell.Setup.Tags
{
    /// <summary>
    /// Cache responsible for assigning tags colours. Once a tag is used it can always assume the same colour.
    /// </summary>
    public interface ITagColorCache
    {
        /// <summary>
        /// A tag colour has changed.
        /// The tag that changed is  sent as the argument.
        /// </summary>
        event EventHandler<string> ColorChanged;

        /// <summary>
        /// Set the color of a tag to something other than the one that has been assigned to it.
        /// </summary>
        /// <param name="tag">The tag to assign the color to.</param>
        /// <param name="color">The color to set.</param>
        void SetColor(string tag, Color color);
            
        /// <summary>
        /// Get the color of a tag.
        /// </summary>
        /// <param name="tag">The tag whose color we want to get.</param>
        Color GetColor(string tag);

        /// <summary>
        /// Remove values we have set that are not in use.
        /// </summary>
        /// <param name="tagsInUse">Tags that are currently in use.</param>
        void CleanupExcept(IEnumerable<string> tagsInUse);
    }
}
