namespace DordaVio
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Xml;

    /// <summary>
    /// Writes the bit fields of channels as XML and reads them back:
    /// &lt;BitFields application=".." description=".."&gt;&lt;Channel name=".."&gt;&lt;BitField name=".." abbr=".." mask=".."&gt;
    /// &lt;Default text=".." color=".."/&gt;&lt;Entry value=".." text=".." color=".."/&gt;...
    /// Colours are written as ARGB in hexadecimal.
    /// </summary>
    public static class XmlBitFieldHelper
    {
        private const string s_root = "BitFields";
        private const string s_channel = "Channel";
        private const string s_bitField = "BitField";
        private const string s_default = "Default";
        private const string s_entry = "Entry";

        /// <summary>
        /// Writes the bit fields of each channel, by channel name.
        /// </summary>
        public static XmlDocument ToXml(IDictionary<string, BitField[]> bitFields, string application, string description)
        {
            if (bitFields == null)
                throw new ArgumentNullException(nameof(bitFields));

            var document = new XmlDocument();
            XmlElement root = document.CreateElement(s_root);
            root.SetAttribute("application", application ?? string.Empty);
            root.SetAttribute("description", description ?? string.Empty);
            document.AppendChild(root);

            foreach (var pair in bitFields)
            {
                XmlElement channel = document.CreateElement(s_channel);
                channel.SetAttribute("name", pair.Key);
                foreach (BitField field in pair.Value)
                {
                    XmlElement element = document.CreateElement(s_bitField);
                    element.SetAttribute("name", field.Name ?? string.Empty);
                    element.SetAttribute("abbr", field.Abbr ?? string.Empty);
                    element.SetAttribute("mask", field.Mask.ToString(CultureInfo.InvariantCulture));
                    if (field.Default != null)
                    {
                        element.AppendChild(EntryToXml(document, s_default, field.Default));
                    }
                    foreach (BitFieldEntry entry in field.Entries)
                    {
                        XmlElement entryElement = EntryToXml(document, s_entry, entry);
                        entryElement.SetAttribute("value", entry.Value.ToString(CultureInfo.InvariantCulture));
                        element.AppendChild(entryElement);
                    }
                    channel.AppendChild(element);
                }
                root.AppendChild(channel);
            }

            return document;
        }

        /// <summary>
        /// Reads the bit fields of each channel; null when the document holds no bit fields.
        /// </summary>
        public static IDictionary<string, BitField[]> DictionaryFromXml(XmlDocument document)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != s_root)
                return null;

            var result = new Dictionary<string, BitField[]>();
            foreach (XmlElement channel in root.GetElementsByTagName(s_channel))
            {
                var fields = new List<BitField>();
                foreach (XmlElement element in channel.GetElementsByTagName(s_bitField))
                {
                    var field = new BitField
                    {
                        Name = element.GetAttribute("name"),
                        Abbr = element.GetAttribute("abbr"),
                        Mask = uint.Parse(element.GetAttribute("mask"), CultureInfo.InvariantCulture),
                    };
                    foreach (XmlElement child in element.ChildNodes)
                    {
                        BitFieldEntry entry = EntryFromXml(child);
                        if (child.Name == s_default)
                        {
                            field.Default = entry;
                        }
                        else
                        {
                            entry.Value = uint.Parse(child.GetAttribute("value"), CultureInfo.InvariantCulture);
                            field.Entries.Add(entry);
                        }
                    }
                    fields.Add(field);
                }
                result[channel.GetAttribute("name")] = fields.ToArray();
            }

            return result;
        }

        private static XmlElement EntryToXml(XmlDocument document, string name, BitFieldEntry entry)
        {
            XmlElement element = document.CreateElement(name);
            element.SetAttribute("text", entry.Text ?? string.Empty);
            element.SetAttribute("color", entry.Color.ToArgb().ToString("X8", CultureInfo.InvariantCulture));
            return element;
        }

        private static BitFieldEntry EntryFromXml(XmlElement element)
        {
            int argb = int.Parse(element.GetAttribute("color"), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new BitFieldEntry(element.GetAttribute("text"), Color.FromArgb(argb));
        }
    }
}
