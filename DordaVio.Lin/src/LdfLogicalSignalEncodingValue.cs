namespace DordaVio.Lin
{
    /// <summary>
    /// Logical signal encoding type which maps physical values into logic values.
    /// </summary>
    public sealed class LdfLogicalSignalEncodingValue : LdfSignalEncodingValue
    {
        /// <summary>
        /// Value and Text together form one entry of a logical encoding.
        /// </summary>
        internal LdfLogicalSignalEncodingValue(int value, string text) : base(LdfSignalEncodingValueType.Logical)
        {
            Value = value;
            // An empty text is kept as given and, per the property remarks, covers all physical
            // values.
            Text = text;
        }

        /// <summary>The logic/integer value (for this text).</summary>
        public int Value { get; private set; }

        /// <summary>The text (for this value).</summary>
        /// <remarks>Empty maps to all physical values.</remarks>
        public string Text { get; private set; }
    }
}
