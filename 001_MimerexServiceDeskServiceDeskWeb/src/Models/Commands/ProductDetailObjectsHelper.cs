/*
 * Extends the software command state with assign and unassign license flags, both cleared in the
 * constructor.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ProductDetailObjectsHelper : SoftwareHelper
    {
        public ProductDetailObjectsHelper() {
            AssignLicense = false;
            UnassignLicense = false;
        }

        public bool AssignLicense { get; set; }
        public bool UnassignLicense { get; set; }
    }
}
