/*
 * A single shared help context with no function, reached through Instance. The private constructor
 * allows no other instance to exist.
 */
using System;

#pragma warning disable 1587
#pragma warning disable 1591
#pragma warning disable 649


namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class NullHelpContext : HelpContext
    {
        public static NullHelpContext Instance
        {
            get
            {
                return s_instance;
            }
        }

        private NullHelpContext() : base(null)
        { 
        }

        private static NullHelpContext s_instance = new NullHelpContext();

    }
}
