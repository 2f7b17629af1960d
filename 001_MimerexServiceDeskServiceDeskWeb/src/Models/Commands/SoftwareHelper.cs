/*
 * Base command state for software lists: an optional organization, cost centre and selected id, a
 * selection count, and flags for permissions, layout and hiding product-license commands.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class SoftwareHelper
    {
        public int? OrganizationId { get; set; }
        public string CostCenter { get; set; }
        public int? SelectedId { get; set; }
        public int SelectedCount { get; set; }
        public bool DetailIsDisplayed { get; set; }
        public bool CanModify { get; set; }
        public bool ShowDelete { get; set; }
        public bool IsNewPage { get; set; }
        public bool Short { get; set; }
        public bool HideProductLicenseCommands { get; set; }
    }
}
