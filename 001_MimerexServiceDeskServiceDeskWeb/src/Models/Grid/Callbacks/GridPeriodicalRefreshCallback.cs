/*
 * Re-runs a tickets grid query for a periodic refresh and returns the result as JSON. Execute and
 * ExecuteAsync follow the same order: pick up the requested view, rebuild the query, then run it.
 * BuildQuery starts from fresh query state each time and reuses the inherited formatting and
 * wrapping, adding person, locale and removed-row parameters. The async run honours the grid's
 * cancellation token, and a cancelled query fills no records.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    public class GridPeriodicalRefreshCallback : TicketsGrid.TicketsSelectResponse
    {

        public GridPeriodicalRefreshCallback(CallbackModel model, WebGrid grid, ControllerContext ctx) : base(model, (TicketsGrid)grid, ctx)
        {
            _archiveFromModel = 0; // no save of last archive, no need
        }

        public override async Task ExecuteAsync()
        {
            UpdateRequestedView();
            BuildQuery();
            await ExecuteQueryAsync();
        }

        /// <summary>
        /// Hides the base method of the same name, and only ExecuteAsync here reaches it; the
        /// command may run for up to 300 seconds.
        /// </summary>
        new private async Task ExecuteQueryAsync()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                try
                {
                    IEnumerable<dynamic> records = await scope.Connection.QueryAsync<dynamic>(new CommandDefinition(_query, _whereParameters, transaction: scope.Transaction, commandTimeout: 300, cancellationToken: _grid.currentCancellationToken));
                    FillRecords(records);
                }
                catch (TaskCanceledException)
                {

                }
                catch (Microsoft.Data.SqlClient.SqlException)
                {
                    // Cancelling a running SQL command can surface as a SqlException, so the error
                    // is swallowed only when the grid asked for cancellation.
                    if (!_grid.currentCancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                }
            }
        }

        public override string GetJson()
        {
            return Serializer.Serialize(new
            {
                view = RequestedView,
                rowCount = RowCount,
                html = Html,
                htmlRowsList = HtmlRowsList,
                archive = Archive,
                stateString = StateString,
                viewRestored = ViewRestored,
                viewNewNotSaved = ViewNewNotSaved,
                addParams = AdditionalParameters,
                relationsBrowsing = _grid.ActiveView.RelationsBrowsing,
                callbackType = Callback
            });
        }

        public override void Execute()
        {
            UpdateRequestedView();
            BuildQuery();
            ExecuteQuery();
        }

        private void BuildQuery()
        {
            _archiveMonths = 0;
            _whereExpression = "";
            _whereParameters = new DynamicParameters();
            // PrepareWhere is skipped only when an isLinkedTicket parameter exists and is true, so
            // linked-ticket refreshes run without the where clause it would build.
            if (!TryGetParameter("isLinkedTicket", out bool isLinkedTicket) || !isLinkedTicket)
                PrepareWhere();
            FormatQuery();
            WrapQuery();
        }

        protected override void FormatQuery()
        {
            base.FormatQuery();
            _query = ((TicketsGrid)_grid).ReplaceQueryMarks(_query);

            // These are added after PrepareWhere has filled the same DynamicParameters, so both
            // sets are sent with the one query.
            _whereParameters.Add("curPersonId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId, DbType.Int32);
            _whereParameters.Add("showRemoved", _grid.ShowRemoved, DbType.Boolean);
            _whereParameters.Add("iLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
        }
    }
}
