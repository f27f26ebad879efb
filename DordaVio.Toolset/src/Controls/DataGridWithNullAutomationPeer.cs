/*
 * A DataGrid that supplies no automation peer for UI Automation.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace DordaVio.Toolset.Controls
{
    public class DataGridWithNullAutomationPeer : DataGrid
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return null;
        }
    }
}
