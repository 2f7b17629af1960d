/*
 * Lists the related-ticket rules of one ticket state as a grid. Rows come from RelatedTicketRule,
 * joined to ticket templates that are not removed and to relation types, and are filtered by
 * StateId. The int constructor declares the columns and loads the saved layout. The dictionary
 * constructor parses stateId from callback data and only declares the columns. Initial and
 * "select" callbacks build the nested select response, which passes StateId into the query
 * parameters.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class RelatedTicketRulesGrid : WebGrid
    {
        /// <summary>
        /// Handed to the base grid. LoadDefaultState reads a ValueName whose path ends in this same
        /// Admin\RelatedTicketRulesGrid segment.
        /// </summary>
        public const string PROFILE_NAME = @"Admin\RelatedTicketRulesGrid";

        //--- ModelFilter
        public int StateId { get; private set; }

        public RelatedTicketRulesGrid(int stateId) : base(PROFILE_NAME)
        {
            StateId = stateId;
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        public RelatedTicketRulesGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            // A missing key or a non-numeric value gives 0. For example, {"stateId":"abc"} yields
            // StateId 0, so the query filters on TicketStateId = 0. Unlike the other constructor,
            // this one does not call LoadState.
            StateId = additionalData.ContainsKey("stateId") && int.TryParse(additionalData["stateId"], out int stateId) ? stateId : 0;
            DeclareColumns();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            string profile = null;
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                string sql = "SELECT StringValue FROM ProfileValue LEFT JOIN tPerson ON iPersonId = PersonId WHERE PersonBehaviorId = @id and ValueName = 'Software\\ALC\\Service Desk\\Layout\\Admin\\RelatedTicketRulesGrid'";
                // FirstOrDefault returns null when no row matches, which triggers the localized
                // fallback below.
                profile = scopeInfo.Connection.Query<string>(sql, new { id = PersonPrincipal.CurrentPersonId }, scopeInfo.Transaction).FirstOrDefault();
            }
            if (profile == null)
                profile = Localization.Admin_RelatedTicketRules_StateString;
            // The stored or default layout string goes through GetStateString before being
            // applied.
            LoadState(GetStateString(profile), null);
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // stateId is stored under the same key that the dictionary constructor reads, as the
            // text of StateId.
            RelatedTicketRulesSelectResponse resp = new RelatedTicketRulesSelectResponse(this, ctx) { AdditionalParameters = { ["stateId"] = StateId.ToString() } };
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // Returned without executing, unlike InitialSelect and HandleCallbackAsync.
            return new RelatedTicketRulesSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            // A null model, or any callback other than "select", makes this return null.
            if (model != null)
            {
                if (model.callback == "select")
                {
                    resp = new RelatedTicketRulesSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                }
            }
            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }


        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);

            //DbColumns
            AddDbColumn(Localization.TicketsTemplate, ColumnIds.Name, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RelationType, ColumnIds.RelationType, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Condition, ColumnIds.SqlCondition, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            // Carries RTR.id from the query, which has no visible column of its own.
            AddDataColumn("id", true);
        }

        public override string DefaultSortExpression()
        {
            // "Name" is the alias produced by TT.[Name] in the query.
            return "Name ASC";
        }

        /// <summary>
        /// The first three names match the query's result columns; cCheckBoxSelect is the selection
        /// checkbox.
        /// </summary>
        public enum ColumnIds
        {
            Name,
            RelationType,
            SqlCondition,
            cCheckBoxSelect
        }

        public class RelatedTicketRulesSelectResponse : SelectCallbackResponse
        {

            public RelatedTicketRulesSelectResponse(RelatedTicketRulesGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public RelatedTicketRulesSelectResponse(CallbackModel model, RelatedTicketRulesGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // RelationType takes BeginName when InDirection is 1 and EndName for any other
                // value, including null. The inner join drops rules whose template has a
                // RemovedDate.
                _query =
  @"
select RTR.id, TT.[Name], case RTR.InDirection when 1 then RT.BeginName else RT.EndName end as RelationType, RTR.SqlCondition
from RelatedTicketRule RTR
join TicketTemplate TT on TT.id = RTR.TicketTemplateId and TT.RemovedDate is null
join TicketRelationType RT on RT.id = RTR.TicketRelationTypeId
where RTR.TicketStateId = @StateId";

                // The cast holds because both constructors only accept a RelatedTicketRulesGrid.
                _whereParameters.Add("StateId", ((RelatedTicketRulesGrid)_grid).StateId);
            }
        }
    }
}
