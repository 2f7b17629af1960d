/*
 * Carries the state of the dialog that assigns licenses to objects without choosing a product
 * first; the constructor only records the comma-separated object ids.
 */
using System.Collections.Generic;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class AssignLicenseWithoutProductViewModel
    {
        public string ObjectIds { get; set; }

        public int? LicenseId { get; set; }

        public string AssignLicenseIds { get; set; }

        public string AssignLicenseItemIds { get; set; }

        /// <summary>
        /// Starts as an empty list so views can enumerate it without a null check.
        /// </summary>
        public List<SuggestLicenseModel> InitialLicenses { get; set; } = new List<SuggestLicenseModel>();

        public bool IsPopup { get; set; }

        public AssignLicenseWithoutProductViewModel()
        {

        }

        public AssignLicenseWithoutProductViewModel(string objectIds)
        {
            ObjectIds = objectIds;
        }
    }
}
