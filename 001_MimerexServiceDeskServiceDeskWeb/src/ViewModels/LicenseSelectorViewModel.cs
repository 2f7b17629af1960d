/*
 * Sets up a license picker for one product; the constructor builds its selection grid from the
 * product id and the comma-separated computer ids, and records whether several licenses may be
 * picked.
 */
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class LicenseSelectorViewModel
    {
        public int ProductId { get; set; }

        public bool MultipleSelection { get; set; }

        public AssignLicenseSelectorGrid Grid { get; set; }

        public LicenseSelectorViewModel()
        {

        }

        public LicenseSelectorViewModel(int productId, string computerIds, bool multipleSelection)
        {
            ProductId = productId;
            MultipleSelection = multipleSelection;
            Grid = new AssignLicenseSelectorGrid(productId, computerIds);
        }
    }
}
