/*
 * Three view models for software license pages, each working out its filter values in the
 * constructor and passing them on. SoftwareViewModel and SoftwareFilterViewModel ask the license
 * service which organizations the current user has rights to, and show the organization filter
 * only when more than one comes back. For users who are not AM admins, SoftwareViewModel can
 * replace the requested organization before it looks up the name and builds the grid.
 * SoftwareLicensesViewModel keeps an object or product id only when it resolves to a matching
 * record.
 */
using System.Linq;
using Mimerex.API;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class SoftwareViewModel
    {
        public string CostCenter { get; set; }
        public int? OrganizationId { get; set; }
        public string Organization { get; set; }
        public string SearchedText { get; set; }
        public SoftwareGrid Grid { get; set; }
        public bool IsUserAMAdmin { get; set; }
        public bool CanModify { get; set; }
        public bool ShowOrgFilter { get; set; }
        public SoftwareViewModel(string costCenter, int? organizationId, string searchedText)
        {
            CostCenter = costCenter;
            OrganizationId = organizationId;
            SearchedText = searchedText;

            var organizationIds = ((ISoftwareLicenseService)new SoftwareLicenseService()).GetOrganizationsUserHasRightsTo(false);
            // A null result, or one with zero or one organizations, hides the filter.
            ShowOrgFilter = organizationIds != null && organizationIds.Count() > 1;
            //pokud nejsem AM admin, beru prvni organizaci z prav
            if (!PersonPrincipal.CurrentPerson.IsAMAdmin() && (!OrganizationId.HasValue || organizationIds.Any()))
            {
                // Example: a non-admin who requests organization 5 with permitted organizations
                // [3, 5] ends up with 3, because a non-empty list always overrides the request.
                OrganizationId = organizationIds.FirstOrDefault();
            }

            if (OrganizationId.HasValue)
            {
                // Organization stays null when no id is set.
                Organization = ((IObjectService)new ObjectService()).GetAmOrganizationName(OrganizationId.Value);
            }

            IsUserAMAdmin = PersonPrincipal.CurrentPerson.IsAMAdmin();
            // Null is passed rather than OrganizationId, so this does not depend on the chosen
            // organization.
            CanModify = API.AM.License.CanUserManageAny(null);
            // The grid is built last, so it uses OrganizationId after any override above.
            Grid = new SoftwareGrid(CostCenter, OrganizationId, SearchedText);
        }
    }
    
    public class SoftwareFilterViewModel
    {
        public string CostCenter{ get; set; }
        public int? OrganizationId{ get; set; }
        public bool ShowOrgFilter { get; set; }

        public SoftwareFilterViewModel(string costCenter, int? organizationId)
        {
            CostCenter = costCenter;
            OrganizationId = organizationId;

            // Only sets the filter's visibility; unlike SoftwareViewModel, this model keeps the
            // requested organization unchanged.
            var organizationIds = ((ISoftwareLicenseService)new SoftwareLicenseService()).GetOrganizationsUserHasRightsTo(false);
            ShowOrgFilter = organizationIds != null && organizationIds.Count() > 1;
        }
    }

    public class SoftwareLicensesViewModel
    {
        public int? ObjectId { get; set; }
        public int? ProductId { get; set; }
        public string ObjectName { get; set; }
        public bool IsObjectComputer { get; set; }
        public string ProductName { get; set; }
        public SoftwareLicensesGrid Grid { get; set; }
        
        public SoftwareLicensesViewModel(int? objectId, int? productId)
        {
            if (objectId.HasValue)
            {
                IObjectService objectService = new ObjectService();
                var objectInfo = objectService.GetById(objectId.Value);
                if (objectInfo != null)
                {
                    var isObjectComputer = objectService.IsComputerOrComputerSet(objectId.Value);
                    // An object is accepted if its class id is 7 or it is a computer or computer
                    // set; otherwise ObjectId and ObjectName stay null.
                    if ((objectInfo.lintClassId == 7) || (isObjectComputer))
                    {
                        ObjectId = objectId;
                        ObjectName = objectInfo.txtName;
                        IsObjectComputer = isObjectComputer;
                    }
                }
            }

            if (productId.HasValue)
            {
                var product = API.AM.Product.GetById(productId.Value);
                // The product id is kept only when the lookup finds a product, so an unknown id
                // leaves ProductId null.
                if (product != null)
                {
                    ProductName = product.FullName;
                    ProductId = productId;
                }
            }
            
            // The grid receives only ids that passed the checks above, and null for the rest.
            Grid = new SoftwareLicensesGrid(ObjectId, ProductId);
        }
    }
}
