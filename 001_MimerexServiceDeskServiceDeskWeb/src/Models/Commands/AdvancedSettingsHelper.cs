/*
 * Holds one selected-item count, set to 0 on construction.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class AdvancedSettingsHelper
    {
        public AdvancedSettingsHelper()
        {
            SelectedCount = 0;
        }

        public int SelectedCount { get; set; }
    }
}
