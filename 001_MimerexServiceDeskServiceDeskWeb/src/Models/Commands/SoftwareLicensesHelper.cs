/*
 * Base command state for software licenses: the license id, a selection count, optional product
 * and object ids, permission and layout flags, and the license type from the database model.
 */
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class SoftwareLicensesHelper
    {
        public int SoftwareLicenseId { get; set; }
        public int SelectedCount { get; set; }
        public bool Short { get; set; }
        public int? ProductId { get; set; }
        public int? ObjectId { get; set; }
        public bool DetailIsDisplayed { get; set; }
        public bool CanModify { get; set; }
        public bool CanDelete { get; set; }
        public bool IsNewPage { get; set; }
        public tblLicHist.LicenseType LicenseType { get; set; }
    }
}
