/*
 * Gathers the data for the requester home page. Four tile lists start empty, and the sections come
 * from one query. The query fetches the child sections of the single section flagged HomePage, in
 * the current user's locale, leaving out removed ones, ordered by section order and then short
 * name. The sections are then narrowed to those where the user holds the section-requester ticket
 * role. The role check uses the section's TargetHdSectionId if it has one, or its own id if not.
 * At most eight sections are kept.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class MainPageModel
    {
        public IEnumerable<tHdSection> SectionList { get; set; }

        public List<TicketsTileModel> Tickets { get; set; }

        public List<RequesterSearchProviderItemsModel> News { get; set; }

        public List<BaseTileModel> Knowledges { get; set; }

        public List<MainPageAssetsModel> Assets { get; set; }

        /// <summary>
        /// Read from the database property on each access rather than stored in the model.
        /// </summary>
        public int BackgroundId { get { return API.Common.DbProperty.WebApp_HomePage_BackgroundImageDocumentId; } }

        public MainPageModel()
        {
            // The query runs on the scope's connection and inside its transaction; the scope is
            // disposed before the role filter below.
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                Tickets = new List<TicketsTileModel>();
                News = new List<RequesterSearchProviderItemsModel>();
                Knowledges = new List<BaseTileModel>();
                Assets = new List<MainPageAssetsModel>();


                // The scalar subquery expects exactly one tHdSection row with HomePage = 1. The
                // GROUP BY lists every selected column, so identical rows from the view are merged
                // into one.
                SectionList = scopeInfo.Connection.Query<tHdSection>(@"
SELECT hds.iHdSectionId, hds.TileColor, hds.TileType, hds.LibraryIconId, hds.LocalizedSectionShort, hds.LocalizedSectionDesc, hds.LocalizedSection, hds.nHdSectionOrder, hds.TargetHdSectionId
FROM vHdSectionLoc hds
WHERE hds.liHdSectionParentHdSectionId = (select iHdSectionId from tHdSection where HomePage = 1) AND hds.iHdSectionLocaleId = @iLocaleId AND hds.dHdSectionRemoved is null
GROUP BY hds.iHdSectionId, hds.TileColor, hds.TileType, hds.LibraryIconId, hds.LocalizedSectionShort, hds.LocalizedSectionDesc, hds.LocalizedSection, hds.nHdSectionOrder, hds.TargetHdSectionId
ORDER BY hds.nHdSectionOrder, hds.LocalizedSectionShort",
           new { iLocaleId = PersonPrincipal.Current.LocalIdentity.Details.LocaleId() }, transaction: scopeInfo.Transaction);
            }

            //apply ticket roles
            this.SectionList = SectionList.Where(row => PersonPrincipal.Current.LocalIdentity.Details.HaveTicketRole(null,
                        row.TargetHdSectionId == null ? row.iHdSectionId : row.TargetHdSectionId,
                        tPerson.TicketRoles.SectionRequester, true)).Take(8);
        }

    }
}
