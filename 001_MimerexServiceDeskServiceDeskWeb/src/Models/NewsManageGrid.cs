/*
 * Lists news items in a management grid on behalf of one person. The constructors fix that
 * person's id, set the display flags and declare the visible and hidden columns. The nested select
 * response builds the SQL that decides which rows that person sees. Initial loads run the select
 * synchronously and pass the person id along as an additional parameter, while "select" callbacks
 * run it asynchronously. Cell rendering turns the subject into a link that opens in a new tab and
 * the author into a portrait cell fed by hidden data columns.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Every constructor passes PROFILE_NAME to the base grid, so all instances share one stored
    /// profile.
    /// </summary>
    public class NewsManageGrid : WebGrid
    {
        public const string PROFILE_NAME = "Console\\ActListCtrl_HdNews";

        public int PersonId;

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Rebuilds the grid from a string dictionary, reading the same "personId" key that
        /// InitialSelect puts into AdditionalParameters. A missing key throws KeyNotFoundException,
        /// and a non-numeric value throws FormatException from int.Parse.
        /// </summary>
        public NewsManageGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            PersonId = int.Parse(additionalData["personId"]);
            ShowViews = true;
            AllowHighlight = true;
            AllowClickToUrl = true;
            // All three constructors set the same three flags and then declare columns; they
            // differ only in where PersonId comes from.
            DeclareColumns();
        }

        public NewsManageGrid() : base(PROFILE_NAME)
        {
            // Defaults to the signed-in person as reported by PersonPrincipal.
            PersonId = PersonPrincipal.CurrentPersonId;
            ShowViews = true;
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
        }

        public NewsManageGrid(int personId) : base(PROFILE_NAME)
        {
            PersonId = personId;
            ShowViews = true;
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
        }

        /// <summary>
        /// Supplies per-cell parameters for the two custom-rendered columns and defers to the base
        /// grid for every other column. It reads rowData by key, so each row must carry "Subject",
        /// "id", "sPerson", "AuthorPersonId" and "AuthorPortraitHash". The last two are present
        /// only because DeclareColumns adds them as data columns.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);
            if (dbColumn == "Subject") // title of news (text with link)
            {
                string title = (string)rowData["Subject"];
                // The direct cast needs id to arrive as a boxed int; any other type throws
                // InvalidCastException.
                int id = (int) rowData["id"];
                // For a row with id 42, the url comes from DefaultAction for the ShowNews action
                // of News with Id 42, and the link opens in a new tab.
                return new Dictionary<string, object>
                {
                    {"text", title},
                    {"url", url.DefaultAction("ShowNews", "News", new { Id = id })},
                    {"openNewTab", true}
                };
            }
            else if (dbColumn == "sPerson") // author portrait cell
            {
                // The portrait cell combines the hidden author id and portrait hash with the
                // visible name, using the tile display option.
                return PortraitModel.GetPortraitCellData(rowData["AuthorPersonId"], rowData["sPerson"], rowData["AuthorPortraitHash"], DisplayOptions.ShowTiles, true);
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Identifiers passed to AddDbColumn and AddCheckboxColumn. DeclareColumns uses only some
        /// of these members, and Subject has no member.
        /// </summary>
        public enum ColumnIds
        {
            sActIcon,
            dAct,
            sActKind,
            sAct,
            Text,
            UserRead,
            sActFromPerson,
            sActFromPersonPhone,
            sActFromPersonMobile,
            sActFromPersonEmail,
            sActFromPersonOffice,
            sActFromPersonDepartment,
            sEmpty2,
            sActToPerson,
            sActToPersonPhone,
            sActToPersonMobile,
            sActToPersonEmail,
            sActToPersonOffice,
            sActToPersonDepartment,
            sEmpty3,
            ShowEndDate,
            Order,
            Active,
            sPerson,
            sActFromEmail,
            sActFromPhone,
            mActFromContact,
            sActFromMobile,
            sActFromOffice,
            sActFromDepartment,
            sActFromWorkPosition,
            sActFromCompany,
            sActTo,
            sActToEmail,
            nActWorkHours,
            nActTravelHours,
            nActTravelKm,
            sActCc,
            bNoCharge,
            nWaitingForUserHours,
            bWaitingForUser,
            CreatedByPerson,
            CreatedDate,
            SentDate,
            Important,
            PublishToTenants,
            ShowToRequesters,
            cCheckBoxSelect
        }

        public override void DeclareColumns()
        {
            // Selection checkbox column: not filterable, centred, and flagged as permanent.
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // Subject has no ColumnIds member, so it is added by name through AddColumn and given
            // Index 3 directly. It renders through LinkCell using the text and url from
            // CustomViewParameters.
            AddColumn(Localization.Title, "Subject", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false).Index = 3;
            AddDbColumn<ColumnIds>(Localization.Text, ColumnIds.Text, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable|ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.Author, ColumnIds.sPerson, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn<ColumnIds>(Localization.OrderNews, ColumnIds.Order, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight, false, false);
            AddDbColumn<ColumnIds>(Localization.Created, ColumnIds.CreatedDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.ShowEndDate, ColumnIds.ShowEndDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.NewsActive, ColumnIds.Active, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.LastSentDate, ColumnIds.SentDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn<ColumnIds>(Localization.Important, ColumnIds.Important, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.PublishToTenants, ColumnIds.PublishToTenants, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.PublishToRequesters, ColumnIds.ShowToRequesters, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Hidden data columns: the first two feed the author portrait cell, id feeds the
            // Subject link, and isManagable carries the query's per-row management flag.
            AddDataColumn("AuthorPortraitHash", false);
            AddDataColumn("AuthorPersonId", false);
            AddDataColumn("id", true);
            AddDataColumn("isManagable", false);
            // The page's commands (Hide for all) read whether the selected post still shows.
            AddDataColumn("Active", false);
        }

        public override void LoadDefaultState()
        {
            // The default profile's state is used first; the localized default state string
            // applies only when that returns null.
            string defState = LoadDefaultStateFromDefaultProfile();
            if (defState == null)
                defState = Localization.Console_ActListCtrl_HdNews;
            LoadState(GetStateString(defState), null);
        }

        /// <summary>
        /// Default order is ascending news id, a column that every query row carries.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "id ASC";
        }

        /// <summary>
        /// Runs the first select synchronously. The person id travels as a string under "personId",
        /// the key that the dictionary constructor parses.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new NewsManageSelectResponse(this, ctx) { AdditionalParameters = { ["personId"] = PersonId.ToString() } };
            response.Execute();
            return response;
        }

        /// <summary>
        /// Builds a select response from a callback model without executing it, unlike
        /// InitialSelect and HandleCallbackAsync.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new NewsManageSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Handles only the "select" callback. A null model, or any other callback name, returns
        /// null without calling the base grid.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null) return null;
            if (model.callback == "select")
            {
                resp = new NewsManageSelectResponse(model, this, ctx);
                await resp.ExecuteAsync(); //HandleCallback is called from async code - better to do it async
            }
            return resp;
        }

        /// <summary>
        /// Select response whose query limits rows to the news visible to the owning grid's
        /// PersonId.
        /// </summary>
        public class NewsManageSelectResponse : SelectCallbackResponse
        {
            public NewsManageSelectResponse(NewsManageGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            { }

            public NewsManageSelectResponse(CallbackModel model, NewsManageGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // Inner query A joins each news row to its author and computes flags. Active is 1
                // when ShowEndDate is null or not yet past in UTC. isManagable is 1 when the item
                // has exactly one null-section row, or when one of its sections is solved,
                // operated or managed by the person and is not marked removed. ShowToCurentPerson
                // is checked first against the person's SLA access sections, which requires
                // ShowToRequesters, and then against team sections. Global items use any live
                // section for the team check, other items only their own sections. The outer
                // filter keeps only rows where this flag is 1.
                _query = "select * \r\nfrom\r\n( select \r\n\tN.id,\r\n\tN.[Subject],\r\n\tISNULL(N.[Text],'') [Text],\r\n\tcast(case when ISNULL(N.ShowEndDate, GETUTCDATE()) >= GETUTCDATE() then 1 else 0 end as bit) Active,\r\n\tN.[Order],\r\n\tN.CreatedDate,\r\n\tN.ShowEndDate,\r\n    N.Important,\r\n    N.PublishToTenants,\r\n    N.ShowToRequesters,\r\n\tP.sPerson,\r\n    P.iPersonId AuthorPersonId,\r\n    P.PersonPortraitHash AuthorPortraitHash,\r\n\tcast((case when (select count(*) from NewsHdSection where NewsId = N.id and HdSectionId is null) = 1 then 1 \r\n\t\t\telse case when (Select count(*) from NewsHdSection where NewsId = N.id and (HdSectionId in (select ST.iHdSectionId\r\nfrom\r\n(select\r\nHdSectionId iHdSectionId, PersonId iPersonId from HdSectionSolver\r\nunion\r\nselect HdSectionId iHdSectionId, PersonId iPersonId from vHdSectionOperator\r\nunion\r\nselect HdSectionId iHdSectionId, PersonId iPersonId from HdSectionManager) ST\r\nleft join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId\r\nwhere HDS.dHdSectionRemoved is null and ST.iPersonId = @personId))) > 0 then 1 else 0 end end) as bit) as isManagable,\r\n cast(case when (select count(*) from NewsHdSection where NewsId = N.id and HdSectionId is null) = 1 then \r\n    case when (\r\n\t\t    select count(*) from NewsHdSection where N.ShowToRequesters = 1 and HdSectionId in \r\n\t\t\t    (\t\r\n\t\t\t\t    select iHdSectionId \r\n\t\t\t\t\t    from \r\n\t\t\t\t\t    vSlaAccess \r\n\t\t\t\t\t\t\tleft join tHdSection HDS on HDS.iHdSectionId = liSlaAccessHdSectionId\r\n\t\t\t\t\t\twhere HDS.dHdSectionRemoved is null and liSlaAccessPersonId = @personId\r\n\t\t\t\t\t\t)) > 0 then 1 else\r\n\t\t\tcase \r\n\t\t\t\twhen (select count(ST.iHdSectionId) from (\r\n        \t\t\t\t\t\tselect\r\n        \t\t\t\t\t\t\tHdSectionId iHdSectionId, \r\n        \t\t\t\t\t\t\tPersonId iPersonId \r\n        \t\t\t\t\t\tfrom HdSectionSolver\r\n        \t\t\t\t\t\tunion\r\n        \t\t\t\t\t\tselect \r\n        \t\t\t\t\t\t\tHdSectionId iHdSectionId, \r\n        \t\t\t\t\t\t\tPersonId iPersonId \r\n        \t\t\t\t\t\tfrom vHdSectionOperator\r\n        \t\t\t\t\t\tunion\r\n        \t\t\t\t\t\tselect \r\n        \t\t\t\t\t\t\tHdSectionId iHdSectionId, \r\n        \t\t\t\t\t\t\tPersonId iPersonId \r\n        \t\t\t\t\t\tfrom HdSectionManager) ST\r\n        \t\t\t\t\t\tleft join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId\r\n        \t\t\t\t\t\twhere HDS.dHdSectionRemoved is null and ST.iPersonId = @personId) > 0\r\n        \tthen 1 else 0  end  end\r\n        \telse \tcase \r\n\t\t\t\twhen (\r\n\t\t\t\tselect count(*) from NewsHdSection where NewsId = N.id and N.ShowToRequesters = 1 and HdSectionId in \r\n\t\t\t\t\t(\t\r\n\t\t\t\t\t\tselect iHdSectionId \r\n\t\t\t\t\t\t\tfrom \r\n\t\t\t\t\t\t\tvSlaAccess \r\n\t\t\t\t\t\t\tleft join tHdSection HDS on HDS.iHdSectionId = liSlaAccessHdSectionId\r\n\t\t\t\t\t\twhere HDS.dHdSectionRemoved is null and liSlaAccessPersonId = @personId\r\n\t\t\t\t\t\t)) > 0 then 1 else\r\n\t\t\tcase \r\n\t\t\t\twhen (\r\n\t\t\t\t\tselect count(*) from NewsHdSection where NewsId = N.id and HdSectionId in \r\n\t\t\t\t\t(\r\n\t\t\t\t\t\tselect ST.iHdSectionId\r\n\t\t\t\t\t\t\tfrom\r\n\t\t\t\t\t\t(\r\n\t\t\t\t\t\tselect HdSectionId iHdSectionId, PersonId iPersonId from HdSectionSolver\r\n\t\t\t\t\t\t\tunion\r\n\t\t\t\t\t\tselect HdSectionId iHdSectionId, PersonId iPersonId from vHdSectionOperator\r\n\t\t\t\t\t\t\tunion\r\n\t\t\t\t\t\tselect HdSectionId iHdSectionId, PersonId iPersonId from HdSectionManager\r\n\t\t\t\t\t\t) ST\r\n\t\t\t\t\t\tleft join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId\r\n\t\t\t\t\t\twhere HDS.dHdSectionRemoved is null and ST.iPersonId = @personId\r\n\t\t\t\t\t)\r\n\t\t\t\t ) > 0 then 1 else 0 end end end as bit)\r\nShowToCurentPerson,\r\nN.SentDate\r\nfrom News N\r\nleft join tPerson P on P.iPersonId = N.CreatedByPersonId\r\n)A\r\nwhere A.ShowToCurentPerson = 1";

                // Example: an item linked only to section 5, with ShowToRequesters 0, is listed
                // for a solver of section 5 but not for a requester who only has SLA access to it.
                _whereParameters.Add("personId", ((NewsManageGrid)_grid).PersonId, DbType.Int32);
            }
        }
    }
}
