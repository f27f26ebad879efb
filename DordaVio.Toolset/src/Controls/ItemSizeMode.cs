/*
 * Names three item sizing choices: default wrap-panel layout, uniform, and uniform stretched to
 * fit.
 */
namespace DordaVio.Toolset.Controls
{
    public enum ItemSizeMode
    {
        DefaultWrapPanel,
        Uniform,
        UniformStretchToFit
    }
}
