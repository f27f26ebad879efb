/*
 * Exposes only a Close method, so callers can close the window through it.
 */
namespace DordaVio.Toolset.Shell
{
    public interface IMigrateWindow
    {
        void Close();
    }
}
