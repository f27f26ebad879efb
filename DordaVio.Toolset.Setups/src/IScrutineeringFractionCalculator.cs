namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// An object that is capable of calculating the scrutineering fraction for a Logging Capacity Resource.
    /// </summary>
    public interface IScrutineeringFractionCalculator : IMarshalByRefObject
    {
        /// <summary>
        /// Returns the scrutineering fraction, or null if one is not applicable or cannot be calculated.
        /// </summary>
        double? ScrutineeringFraction { get; }
    }
}
