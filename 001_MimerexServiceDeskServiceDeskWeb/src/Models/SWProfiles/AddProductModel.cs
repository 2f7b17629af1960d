/*
 * Backs the form for adding products to a profile. It holds the chosen profile id, a presence
 * choice, lists of product ids, and a products grid loaded from saved state. The id constructor
 * records the profile and stores the products already attached directly to it in OldProductIds as
 * a comma-separated string, then builds the grid. The parameterless constructor only builds the
 * grid. ProductPresence turns liSwPresenceId into the three dropdown options and marks the
 * matching one as selected.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles
{
    public class AddProductModel
    {

        public ProductsList ProductsGrid { get; set; }

        public int liSwPresenceId { get; set; }
        public int liSwProfileId { get; set; }

        public string ProductIds { get; set; }

        public string OldProductIds { get; set; }

        public AddProductModel(int id)
        {
            liSwProfileId = id;
            OldProductIds = GetProductIds(id);
            SetGrid();
        }

        public AddProductModel()
        {
            SetGrid();
        }

        public void SetGrid()
        {
            ProductsGrid = new ProductsList();
            ProductsGrid.ShowViews = false;
            ProductsGrid.LoadState();
        }

        public static string GetProductIds(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                // FOR XML PATH('') joins ",id" for every matching row, and STUFF removes the first
                // character, which is the leading comma. For example, products 5 and 9 give "5,9".
                // With no rows the subquery yields NULL, so null is returned. Rows with a member
                // subprofile id are excluded, so only products attached directly count.
                return scope.Connection.Query<string>(@"select stuff((
select
	','+cast(liProductId as nvarchar)
from tSwProfileProduct
where liSwProfileId = @ProfileId
and liMemberSwProfileId IS NULL
for xml path('')),1,1,'')", new { ProfileId = id }, transaction: scope.Transaction).SingleOrDefault();
            }
        }

        /// <summary>
        /// Only the item whose Value equals liSwPresenceId is selected. Any other number, such as
        /// the default 0, leaves all three unselected.
        /// </summary>
        public IEnumerable<SelectListItem> ProductPresence {
            get
            {
                return new List<SelectListItem>(){
                    new SelectListItem { Selected = this.liSwPresenceId == 1, Value = "1", Text = Localization.Optional },
                    new SelectListItem { Selected = this.liSwPresenceId == 2, Value = "2", Text = Localization.Obligatory },
                    new SelectListItem { Selected = this.liSwPresenceId == 3, Value = "3", Text = Localization.Forbidden }
                };
            }
        }


    }

}
