/*
 * Wraps an IntegratedAuthenticationGrid, which the constructor creates so that Grid starts out
 * non-null.
 */
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public class SettingsIntegratedAuthenticationModel
    {
        public SettingsIntegratedAuthenticationModel()
        {
            this.Grid = new IntegratedAuthenticationGrid();
        }

        public IntegratedAuthenticationGrid Grid { get; set; }
    }
}
