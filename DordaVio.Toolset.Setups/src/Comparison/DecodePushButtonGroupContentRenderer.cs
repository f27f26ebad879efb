/*
 * Renders a decoded push button group packet content as a name, an identifier, the timeout
 * behavior and the list of button internal names. Position stays as the base class set it.
 */
namespace DordaVio.Toolset.Setups.Comparison
{
    using DordaVio.Toolset;
    using DordaVio.Toolset.Metadata;
    using DordaVio.Toolset.Setups;
    using DordaVio.Toolset.Setups.Functions;
    using DordaVio.Toolset.Setups.Streams;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;

    /// <summary>
    /// Renderer for an <see cref="DecodePushButtonGroupContent"/>.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class DecodePushButtonGroupContentRenderer : PacketContentRenderer
    {
        /// <summary>
        /// Filled only during construction, in the order of content.Buttons.
        /// </summary>
        private readonly Collection<string> m_buttons = new Collection<string>();

        internal DecodePushButtonGroupContentRenderer(DecodePushButtonGroupContent content)
            : base(content)
        {
            Populate(content);
        }

        public IEnumerable<string> Buttons
        {
            get { return m_buttons; }
        }

        private void Populate(DecodePushButtonGroupContent content)
        {
            Name = content.IsProtected ? string.Format(CultureInfo.CurrentCulture, ComparisonResources.ProtectedFormat, content.Name) : content.Name;
            Identifier = content.Name;
            // No default value is added for any timeout behavior here, unlike the other decode
            // renderers.
            TimeoutBehavior = content.TimeoutBehavior.Format();

            foreach (var item in content.Buttons)
            {
                m_buttons.Add(item.InternalName);
            }
        }
    }
}
