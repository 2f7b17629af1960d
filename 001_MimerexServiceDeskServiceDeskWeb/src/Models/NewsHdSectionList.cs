/*
 * Supplies the section grid used when publishing news. It is a multi-select list of service desk
 * sections, limited to sections where the current person is a solver, operator or manager. Both
 * the first load and later "select" callbacks go through NewsSelectResponse, which keeps the base
 * select behaviour and replaces only the SQL text and its parameters. The grid's ShowRemoved flag
 * and the current person and locale are read each time the query is built, so the rows always
 * follow whoever is signed in.
 */
using Mimerex.API;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Callbacks = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using AutoMapper;
using Dapper;
using Microsoft.Ajax.Utilities;
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NewsHdSectionList : HdSectionList
    {
        // Constructors

        public NewsHdSectionList(Dictionary<string, string> additionalData) : base("Console\\HdSectionListCtrl")
        {         
            // Views are hidden and several sections can be picked at once. QueryAll is set before
            // DeclareColumns runs.
            ShowViews = false;
            Mode = WebGrid.SelectMode.Multi;
            QueryAll = true;
            DeclareColumns();
        }

        public NewsHdSectionList() : base("Console\\HdSectionListCtrl")
        {            
            ShowViews = false;
            Mode = WebGrid.SelectMode.Multi;
            QueryAll = true;
            DeclareColumns();            
        }

        /// <summary>
        /// The protected constructors set only the selection mode. They leave ShowViews and
        /// QueryAll as the base class sets them and do not call DeclareColumns.
        /// </summary>
        protected NewsHdSectionList(string name) : base(name)
        {         
            Mode = WebGrid.SelectMode.Multi;     
        }

        protected NewsHdSectionList(Dictionary<string, string> additionalData, string name) : base(name)
        {
            Mode = WebGrid.SelectMode.Multi;            
        }

        /// <summary>
        /// Builds the response without a callback model and runs it synchronously, which gives the
        /// rows for the first render of the grid.
        /// </summary>
        public override Callbacks.SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new NewsSelectResponse(this, ctx);
            response.Execute();
            return response;
        }

        /// <summary>
        /// Returns the response without executing it; running it is left to the caller.
        /// </summary>
        public override Callbacks.SelectCallbackResponse GetSelCallRes(Callbacks.CallbackModel model, ControllerContext ctx)
        {
            return new NewsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// A null model yields null. Only the "select" callback is handled; any other callback name
        /// also returns null instead of reaching the base handler.
        /// </summary>
        public override async System.Threading.Tasks.Task<Callbacks.CallbackResponse> HandleCallbackAsync(Callbacks.CallbackModel model, ControllerContext ctx)
        {
            Callbacks.CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }
            if (model.callback == "select")
            {
                resp = new NewsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }             
            return resp;
        }

        public class NewsSelectResponse : HdSectionList.SelectResponse
        {
            public NewsSelectResponse(NewsHdSectionList grid, ControllerContext ctx) : base(grid, ctx) { }
            public NewsSelectResponse(CallbackModel model, NewsHdSectionList grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // {0} is replaced by SelectCustomColumns(), so any custom columns, including those
                // from the CHDSECTION join on tHdSectionCust, follow IconName. A row is kept when
                // all of these hold: the section is not removed or @Removed is 1; the person
                // appears in the union of solver, operator and manager assignments; the section is
                // not a home page; and its parent is not the first home-page section found. If no
                // section has HomePage = 1, the subquery is NULL and the != test is never true, so
                // only sections without a parent pass.
                _query = String.Format(
@"
SELECT S.iHdSectionId,
        S.LocalizedSection sHdSection,
        S.LocalizedSectionShort sHdSectionShort,
        S.LocalizedSectionDesc mHdSectionDesc,
        S.nHdSectionOrder,
        S.liHdSectionParentHdSectionId,
        S.liHdSectionBuildingId,
        S.sHdSectionEmail,
        S.sHdSectionMessageTagPrefix,
        S.sHdSectionMessageTagSuffix,
        S.bHdSectionDefault,
        S.sHdSectionPhone,
        S.sHdSectionImapServer,
        S.sHdSectionUserShowFields,
        S.nHdSectionUserReopenDays,
        S.bHdSectionMessageRemove,
        S.sHdSectionMailboxLogin,
        S.sHdSectionMailboxPassword,
        S.bHdSectionHdTicketUserRead,
        S.UserManagerCanReadTickets,
        S.bHdSectionFolder,
        S.sHdSectionNewHdTicketUrl,
        S.sHdSectionHdTicketCustomWorkflowUrl,
        S.dHdSectionRemoved,
        S.bHdSectionMessageReadOnlyUnread,
        S.bHdSectionMessageMarkRead,
        S.sHdSectionMessageFolder,
        S.bHdSectionImapSsl,
        S.TicketTypeId,
        S.ImapPort,
        S.UseFeedback,
        S.CustomFeedbackUrl,
        S.TileColor,
        S.TileType,
        S.LibraryIconId,
        S.AllowSkipCustomForm,
        S.DefaultLanguageId,
        S.DefaultTimeZone,
        S.CreateNewFollowingRequest,
        S.CreateNewFollowingRequestToSection,
        S.ShowInServiceCatalog,
        S.TargetHdSectionId,
	dbo.fnHdSectionWithoutLast(iHdSectionId) as sHdSectionSort, 
	Type.LocalizedType,
    S.IconName
	{0}
FROM vHdSectionLoc as S 
	LEFT JOIN vTicketTypeLoc Type ON Type.id=S.TicketTypeId AND Type.TicketTypeLocaleId = @iLocaleId
	LEFT JOIN tHdSectionCust CHDSECTION ON CHDSECTION.liHdSectionId=S.iHdSectionId 
WHERE (S.dHdSectionRemoved IS NULL OR @Removed = 1) 
	AND (
            iHdSectionId IN 
            (
                SELECT iHdSectionId
				FROM
				    (
                        SELECT
						    HdSectionId iHdSectionId, 
						    PersonId iPersonId 
					    FROM HdSectionSolver
					    UNION
					    SELECT 
						    HdSectionId iHdSectionId, 
						    PersonId iPersonId 
					    FROM vHdSectionOperator
					    UNION
					    SELECT 
						    HdSectionId iHdSectionId, 
						    PersonId iPersonId 
					    FROM HdSectionManager
                    ) ST
				WHERE ST.iPersonId = @personId
            )
        )
    AND S.HomePage != 1 
    AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from vHdSectionLoc HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null)
    AND S.iHdSectionLocaleId = @iLocaleId",
                        SelectCustomColumns()
                );
                // ShowRemoved feeds @Removed, so removed sections appear only when the grid is set
                // to show them.
                _whereParameters.Add("Removed", _grid.ShowRemoved, DbType.Boolean);
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                _whereParameters.Add("iLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
            }
        }


        // Columns

        enum ColumnIds
        {
            /// <summary>
            /// Ids run from 0 to 27 without gaps.
            /// </summary>
            sIcon = 0,
            sHdSection = 1,
            nHdSectionOrder = 2,
            mHdSectionDesc = 3,
            bHdSectionFolder = 4,
            sHdSectionEmail = 5,
            sHdSectionMessageTagPrefix = 6,
            sHdSectionMessageTagSuffix = 7,
            sHdSectionType = 8,
            sHdSectionApprovalSchema = 9,
            sHdSectionShort = 10,
            sHdSectionPhone = 11,
            sHdSectionImageFile = 12,
            sHdSectionImapServer = 13,
            nHdSectionImapPort = 14,
            bHdSectionImapSsl = 15,
            sHdSectionMailboxLogin = 16,
            bHdSectionReadOnlyUnread = 17,
            bHdSectionMarkRead = 18,
            sHdSectionMessageFolder = 19,
            bHdSectionMessageRemove = 20,
            sHdSectionNewTicketShowFields = 21,
            sHdSectionNewTicketUrl = 22,
            sHdSectionShowFields = 23,
            nHdSectionReopenDays = 24,
            bHdSectionUserRead = 25,
            sHdSectionWorkflowUrl = 26,
            IconName = 27,
        }
    }
}
