using System;
using System.Xml.Serialization;

namespace DordaVio.Toolset.Shell.Watch.Config
{
    /// <summary>
    /// Defines a single channel configuration.
    /// </summary>
    [Serializable]
    public class ChannelConfig
    {
        public ChannelConfig(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor; Name stays null until the
        /// attribute is read.
        /// </summary>
        public ChannelConfig()
        {

        }

        /// <summary>
        /// The name of this channel.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }
    }
}
