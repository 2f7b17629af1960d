using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using System;
using System.Data;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    /// <summary>
    /// The rows of the tickets related to an expanded ticket row (relations browsing): additional
    /// parameters "ticketId" (the expanded ticket), "parentGuid" (the guid of its row) and
    /// "relationLevel" (the level of its row).
    /// </summary>
    public class GetRelationsCallbackResponse : SelectCallbackResponse
    {
        private readonly int _ticketId;
        private readonly string _parentGuid;
        private readonly int _relationLevel;

        public GetRelationsCallbackResponse(CallbackModel model, TicketsGrid grid, ControllerContext ctx)
            : base(model, grid, ctx)
        {
            if (!AdditionalParameters.TryGetValue("ticketId", out string ticketId) || !int.TryParse(ticketId, out _ticketId))
                throw new ArgumentException("The expanded ticket is missing (ticketId).");
            AdditionalParameters.TryGetValue("parentGuid", out _parentGuid);
            AdditionalParameters.TryGetValue("relationLevel", out string level);
            int.TryParse(level, out int parentLevel);
            _relationLevel = parentLevel + 1;
            // The related rows come all at once, under the expanded row.
            grid.QueryAll = true;
        }

        protected override void FormatQuery()
        {
            _query = ((TicketsGrid)_grid).ReplaceQueryMarks(RelationsStaticModel.QueryForRows(SelectCustomColumns()));

            _whereParameters.Add("curPersonId", PersonPrincipal.CurrentPersonId, DbType.Int32);
            _whereParameters.Add("showRemoved", _grid.ShowRemoved, DbType.Boolean);
            _whereParameters.Add("iHdTicketId", _ticketId, DbType.Int32);
            _whereParameters.Add("parentTicketId", _ticketId, DbType.Int32);
            _whereParameters.Add("iLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
            _whereParameters.Add("TicketMarkBehavior", (int)CurrentUserSettings.TicketMarkBehavior.Value, DbType.Int32);
            _whereParameters.Add("HaveAnySectionAnyRole", PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole(), DbType.Boolean);
            _whereParameters.Add("parentGuid", _parentGuid, DbType.String);
            _whereParameters.Add("relationLevel", _relationLevel, DbType.Int32);
        }

        /// <summary>
        /// The query reads the related tickets from #t, filled before it.
        /// </summary>
        protected override void WrapQuery()
        {
            base.WrapQuery();
            _query = "create table #t (id int) " +
                "insert #t SELECT iHdTicketId FROM ftRelations(@iHdTicketId, @curPersonId, 1) " +
                _query + " drop table #t";
        }
    }
}
