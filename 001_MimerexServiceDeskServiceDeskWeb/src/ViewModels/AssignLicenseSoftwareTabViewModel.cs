/*
 * Builds the software-tab model for assigning licenses: the constructor turns a comma-separated
 * product id list into one cover-installation entry per product, and each entry looks up its own
 * license data. Computer-specific lookups get a real computer id only when exactly one object id
 * is given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.API;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class AssignLicenseSoftwareTabViewModel
    {
        public string ObjectIds { get; set; }

        public string ProductsValue { get; set; }

        public List<CoverInstallationByLicenseViewModel> CoverProduct { get; set; }

        public bool IsPopup { get; set; }

        public AssignLicenseSoftwareTabViewModel()
        {

        }

        public AssignLicenseSoftwareTabViewModel(string objectIds, string productIds) 
        {
            ObjectIds = objectIds;
            CoverProduct = new List<CoverInstallationByLicenseViewModel>();
            // With a null or empty productIds, CoverProduct stays an empty list rather than null.
            if (!string.IsNullOrEmpty(productIds))
            {
                var productsId = productIds.ToIntList(',');
                var comIds = objectIds.ToIntList(',');

                foreach (var id in productsId)
                {
                    // A single object id is passed as the computer id; with none or several, 0 is
                    // passed. For example, objectIds "5" gives 5, while "5,7" gives 0.
                    CoverProduct.Add(new CoverInstallationByLicenseViewModel(id, ( comIds.Count == 1 ? comIds.First() : 0)));
                }
            }
        }
    }
}
