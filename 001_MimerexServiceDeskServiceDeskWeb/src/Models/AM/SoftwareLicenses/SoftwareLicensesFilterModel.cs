/*
 * Carries the optional object id and product id used to filter software licenses. The only
 * constructor sets both, and either may be null.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses
{
    public class SoftwareLicensesFilterModel
    {
        public SoftwareLicensesFilterModel(int? objectId, int? productId)
        {
            ObjectId = objectId;
            ProductId = productId;
        }

        public int? ProductId { get; set;  }
        public int? ObjectId { get; set; }
    }
}
