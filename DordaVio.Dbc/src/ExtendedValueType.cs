namespace DordaVio.Dbc
{
    /// <summary>
    /// Extended value type
    /// </summary>
    public enum ExtendedValueType
    {
        /// <summary>
        /// Has to be the type that CAN supports
        /// </summary>
        SignedOrUnsignedInteger,
        /// <summary>
        /// Floating-point value
        /// </summary>
        Float,
        /// <summary>
        /// Double-precision floating-point value
        /// </summary>
        Double
    }
}
