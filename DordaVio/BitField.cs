namespace DordaVio
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// A status field within a channel's value: the bits <see cref="Mask"/> selects, whose values
    /// each have a text and a colour (<see cref="Entries"/>), with <see cref="Default"/> for a
    /// value no entry names.
    /// </summary>
    [Serializable]
    public class BitField
    {
        public BitField()
        {
            Entries = new List<BitFieldEntry>();
        }

        public string Name { get; set; }

        public string Abbr { get; set; }

        public uint Mask { get; set; }

        public BitFieldEntry Default { get; set; }

        public IList<BitFieldEntry> Entries { get; private set; }
    }

    /// <summary>
    /// A value of a <see cref="BitField"/> with the text and colour it is shown in.
    /// </summary>
    [Serializable]
    public class BitFieldEntry
    {
        public BitFieldEntry()
        {
        }

        public BitFieldEntry(string text, Color color)
        {
            Text = text;
            Color = color;
        }

        public string Text { get; set; }

        public Color Color { get; set; }

        public uint Value { get; set; }
    }
}
