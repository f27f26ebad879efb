/*
 * Callback contract with one notification for a change of the lap number telltale.
 */
namespace DordaVio.Toolset
{
    public interface ITelltaleServiceCallback
    {
        void OnLapNumberTelltaleChanged();
    }
}
