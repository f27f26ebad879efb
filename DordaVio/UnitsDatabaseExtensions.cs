namespace DordaVio
{
    /// <summary>
    /// The look-ups of unit text in the form that the data access creator calls them, with the
    /// result passed by reference (the other callers pass it out).
    /// </summary>
    public static class UnitsDatabaseExtensions
    {
        /// <summary>
        /// Finds the quantity that has a unit with an abbreviation (case sensitive).
        /// </summary>
        public static bool QuantityFromUnitAbbr(this UnitsDatabase database, string abbreviation, ref Quantity quantity)
        {
            return database.QuantityFromUnitAbbr(abbreviation, out quantity);
        }

        /// <summary>
        /// Finds the unit with an abbreviation (case sensitive).
        /// </summary>
        public static bool UnitFromUnitAbbr(this UnitsDatabase database, string abbreviation, ref Unit unit)
        {
            return database.UnitFromUnitAbbr(abbreviation, out unit);
        }
    }
}
