/*
 * Defines an administrative grid of service desk sections for SLA settings, open to four roles,
 * which selects several rows at once and sets QueryAll and NoNextLoad. The public constructors
 * declare the columns. The initial select and a later "select" callback both build a
 * SlasSectionsListSelectResponse, and its FormatQuery holds the SQL, so changing which sections
 * appear means editing that query. Saved layout comes from LoadState, and the default layout comes
 * from a localized state string.
 */
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Data;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
    using System.Web.Mvc;

    [AccessAuthorize(Roles = "Administrator, SettingsManager, SectionAdmin, ContactManager")]
    public class SlasSectionsList : HdSectionList {
        public const string PROFILE_NAME = "WebApp\\SlasSectionsList";

        private enum ColumnIds {
            sIcon, sHdSection, mHdSectionDesc
        }

        public override bool EmptyInitialSelect() { return true; }

        /// <summary>
        /// Runs the select synchronously with no callback model, so the response is built only from
        /// the grid itself.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx) {
            var resp = new SlasSectionsListSelectResponse(this, ctx);

            resp.Execute();

            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model,ControllerContext ctx) { return new SlasSectionsListSelectResponse(model,this,ctx); }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx) {
            CallbackResponse resp = null;

            // A null model gives a null response, and so does any callback other than "select",
            // because resp is only assigned in that branch.
            if(model == null)
                return null;

            if(model.callback == "select") {	// Uzivatel se preklikl mezi Gridy a chce novy select
                resp = new SlasSectionsListSelectResponse(model,this,ctx);

                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one does not call LoadState, and it does not
        /// use the additionalData argument.
        /// </summary>
        public SlasSectionsList(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME) {
            Mode = SelectMode.Multi;
            QueryAll = true;
            DeclareColumns();
            NoNextLoad=true;
        }

        public SlasSectionsList()
            :base(PROFILE_NAME) {
            Mode = SelectMode.Multi;
            QueryAll = true;
            DeclareColumns();
            NoNextLoad = true;
            LoadState();
        }

        /// <summary>
        /// Derived grids get only the selection mode and NoNextLoad here; they must declare their
        /// own columns and set QueryAll themselves.
        /// </summary>
        protected SlasSectionsList(string name) : base(name) { Mode = SelectMode.Multi; NoNextLoad = true; }

        protected SlasSectionsList(Dictionary<string,string> additionalData, string name)
            : base(name) { Mode = SelectMode.Multi; NoNextLoad = true; }

        public override void DeclareColumns() {
            // The section column renders through the shared SectionCell view, and both headed
            // columns can be sorted.
            AddDbColumn<ColumnIds>(Localization.Service, ColumnIds.sHdSection, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn<ColumnIds>(Localization.Description, ColumnIds.mHdSectionDesc, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            // These fields are added by name with AddDataColumn instead of a header and ColumnIds
            // value; only iHdSectionId passes true.
            AddDataColumn("iHdSectionId", true);
            AddDataColumn("dHdSectionRemoved", false);
            AddDataColumn("LibraryIconId", false);
            AddDataColumn("TileType", false);
            AddDataColumn("TileColor", false);
            AddDataColumn("TargetHdSectionId", false);
        }

        public class SlasSectionsListSelectResponse : SelectCallbackResponse {
            public SlasSectionsListSelectResponse(SlasSectionsList grid, ControllerContext ctx) : base((WebGrid)grid, ctx) { }

            public SlasSectionsListSelectResponse(CallbackModel model, SlasSectionsList grid, ControllerContext ctx) : base(model, (WebGrid)grid, ctx) { }

            protected override void FormatQuery() {
                // Lists only sections that are not removed, have no TargetHdSectionId and are
                // their own SLA rights section, where SlaRightsSectionId equals iHdSectionId. The
                // left join adds the tree sort key as sHdSectionSort, which is null for a section
                // missing from vSectionWithTreeOrder.
                _query = @"
select hds.*, SWO.TreeSorting as sHdSectionSort
from tHdSection hds
left join vSectionWithTreeOrder SWO on SWO.iHdSectionId = hds.iHdSectionId
where hds.dHdSectionRemoved IS NULL and hds.TargetHdSectionId IS NULL and hds.SlaRightsSectionId = hds.iHdSectionId";
            }
        }

        /// <summary>
        /// The default layout is the localized Admin_SlasSectionCheckList_StateString passed
        /// through GetStateString.
        /// </summary>
        public override void LoadDefaultState() {
            LoadState(GetStateString(Localization.Admin_SlasSectionCheckList_StateString));
        }
    }
}
