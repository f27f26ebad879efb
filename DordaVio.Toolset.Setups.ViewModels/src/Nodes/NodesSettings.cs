namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    /// <summary>
    /// The user's settings of the node editors.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class NodesSettings : global::System.Configuration.ApplicationSettingsBase
    {
        private static NodesSettings defaultInstance = ((NodesSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new NodesSettings())));

        public static NodesSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Whether the math channel editor shows its advanced options.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MathChannelsShowAdvancedOptions
        {
            get
            {
                return ((bool)(this["MathChannelsShowAdvancedOptions"]));
            }
            set
            {
                this["MathChannelsShowAdvancedOptions"] = value;
            }
        }

        /// <summary>
        /// Whether the channel rates table lists channels that nothing uses.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ChannelRatesShowUnusedChannels
        {
            get
            {
                return ((bool)(this["ChannelRatesShowUnusedChannels"]));
            }
            set
            {
                this["ChannelRatesShowUnusedChannels"] = value;
            }
        }

        /// <summary>
        /// How the debug channel list is presented.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Predefined")]
        public DebugChannelsView DebugChannelsView
        {
            get
            {
                return ((DebugChannelsView)(this["DebugChannelsView"]));
            }
            set
            {
                this["DebugChannelsView"] = value;
            }
        }
    }
}
