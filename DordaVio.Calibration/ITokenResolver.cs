namespace DordaVio.Calibration
{
    /// <summary>
    /// Turns the names in an equation into nodes for <see cref="EquationParser"/>. Each method
    /// returns false when it does not know the name.
    /// </summary>
    public interface ITokenResolver
    {
        bool ResolveChannel(string name, out MathNode node);

        bool ResolveConstant(string name, out MathNode node);

        /// <summary>
        /// Resolves a lookup table; the node must be a <see cref="LutNode"/> (the parser adds the
        /// <paramref name="dimensions"/> index operands to it).
        /// </summary>
        bool ResolveLookupTable(string name, int dimensions, out MathNode node);

        bool ResolveVariable(string name, out MathNode node);
    }
}
