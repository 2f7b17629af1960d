/*
 * Runs a saved SQL query and shows its result in a grid whose columns are found at run time.
 * DeclareColumns loads the query text by Id through the data query service. It then asks SQL
 * Server's sys.dm_exec_describe_first_result_set for the shape of the first result set and adds
 * one grid column per result column. While KeyType is still Null, a column whose name ends in a
 * known id suffix sets KeyType and becomes key data. Select responses run the same stored text as
 * the grid query, binding personId, localeId and customId. Id and CustomId round-trip through
 * AdditionalParameters so the dictionary constructor can rebuild the grid for callbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries
{
 
    public class DataQueryResultGrid : WebGrid
    {
        #region .. Properties ..             
        /// <summary>
        /// Text of the saved query; DeclareColumns fills it and FormatQuery runs it unchanged, so
        /// it stays null until DeclareColumns has run.
        /// </summary>
        public string CustomQuery { get; set; }

        public int Id { get; set; }

        public int CustomId { get; set; }

        /// <summary>
        /// Set in DeclareColumns from a column name ending in a listed id suffix; if no name
        /// matches, it keeps its initial value.
        /// </summary>
        public GridKeyType KeyType { get; set; }

        public const string PROFILE_NAME = "Admin\\DataQueryResultGrid";
        #endregion

        #region .. Constructor ..

        /// <summary>
        /// Field initializers run before any constructor body, so the service is ready when the
        /// constructors call DeclareColumns.
        /// </summary>
        private IDataQueryService dataQueryService = new DataQueryService();

        /// <summary>
        /// Sets only the profile name: Id stays 0, no columns are declared and no state is loaded.
        /// </summary>
        public DataQueryResultGrid()
            : base(PROFILE_NAME)
        {
        }

        public DataQueryResultGrid(int id, int customId = 0)
            : base(PROFILE_NAME)
        {
            this.Id = id;
            this.CustomId = customId;
            // Gives each query its own grid name; for example, Id 12 gives
            // Admin\DataQueryResultGrid_12.
            this.Name = $"{PROFILE_NAME}_{this.Id}";
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        public DataQueryResultGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            // Reads the keys InitialSelect writes; a missing key leaves 0, and a non-numeric value
            // makes Int32.Parse throw FormatException. Id must be set before the Name and
            // DeclareColumns steps below, because both use it.
            if (additionalData.ContainsKey("Id"))
                this.Id = Int32.Parse(additionalData["Id"]);

            if (additionalData.ContainsKey("CustomId"))
                this.CustomId = Int32.Parse(additionalData["CustomId"]);

            AllowHighlight = true;
            this.Name = $"{PROFILE_NAME}_{this.Id}";

            DeclareColumns();
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        #endregion

        #region .. Methods ..
        public override void LoadDefaultState()
        {
            // The view is built from the declared columns because each query has its own column
            // set; the constructors declare columns before LoadState, so ColumnString sees the
            // full list.
            string viewString = "<View View=/q" + Localization.Basic + "/q Filter=/q1/q>" + ColumnString() + "<//View>";

            LoadState(GetStateString("#cpp:<State><GridCtrl TreeVisible=/q0/q TreeWidth=/q0,33/q AutoRefresh=/q0/q AutoRefreshPeriod=/q30/q FindFlags=/q1/q><Tree Tree=/qBasic tree/q TreeTemplateId=/q0/q Selected=/q1/q //>" + viewString + "<//GridCtrl><//State>;"));
        }

        private string ColumnString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (ColumnDefinition column in this.Columns)
            {
                // String columns get width 200 and all others 100; for example, a string Name
                // column and an int Count column give widths 200 and 100.
                int width = column.DbType == DbType.String ? 200 : 100;
                // ColumnId is the column's Index, which DeclareColumns sets to the result set's
                // column ordinal.
                sb.Append($"<Column ColumnId=/q{column.Index}/q Visible=/q1/q Width=/q{width}/q//>");
            }
            return sb.ToString();
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            DataQueryResultSelectResponse resp = new DataQueryResultSelectResponse(this, ctx);

            resp.Execute();
            // Written after Execute so later callbacks carry the ids the dictionary constructor
            // reads.
            resp.AdditionalParameters["Id"] = $"{this.Id}";
            resp.AdditionalParameters["CustomId"] = $"{this.CustomId}";
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new DataQueryResultSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(
                    CallbackModel model,
                    ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            // Only select is handled; any other callback name returns null.
            if (model.callback == "select")
            {
                resp = new DataQueryResultSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {

            // CustomQuery must be set here, because FormatQuery later runs this same text.
            CustomQuery = dataQueryService.GetById(this.Id).SqlQuery;

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                #region Sql

                // Error rows have a null system_type_id, and the OR lets them through the cross
                // apply. They then pair with every sys.types row, but their Type is '' so distinct
                // collapses those copies to one row. Valid columns keep only the type whose
                // user_type_id equals their system type id, and rows come back in column ordinal
                // order.
                var sql = @"select distinct 
	                            t.name Name, 
	                            case when t.error_state is not null then '' else o.name end Type, 
	                            t.system_type_id TypeId, 
	                            column_ordinal as [Order],
	                            t.error_state as HasError,
	                            t.error_message as ErrorMessage
                            FROM sys.dm_exec_describe_first_result_set (@query, N'@personId int, @localeId int, @customId int', 0)  t
	                            cross apply sys.types o
                            where (t.system_type_id =  o.user_type_id) or (t.system_type_id is null and t.error_state is not null)
							order by column_ordinal
                            ";

                #endregion

                // personId, localeId and customId are declared to the describe function, as the
                // saved query may reference them; they match the parameters FormatQuery supplies at
                // run time.
                var resultColumns = scope.Connection.Query<ColumnTypes>(sql,
                                                        new
                                                        {
                                                            query = this.CustomQuery,
                                                            personId = PersonPrincipal.CurrentPersonId,
                                                            localeId = PersonPrincipal.CurrentPerson.LocaleId(),
                                                            customId = this.CustomId
                                                        },
                                                        scope.Transaction);
                // If the describe function reports any error, the first error message is raised as
                // InvalidExpressionException before any column is added.
                if (resultColumns.Any(x => x.HasError))
                {
                    throw new InvalidExpressionException(resultColumns.FirstOrDefault(x => x.HasError).ErrorMessage);
                }

                foreach (var column in resultColumns)
                {
                    
                    // The result column name serves as both title and data column, and Index is
                    // the ordinal, so the grid keeps the query's select-list order.
                    AddColumn(column.Name, column.Name, column.DbType, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft).Index = column.Order;
                    // Once a column has set KeyType, later columns skip this block, so at most the
                    // first matching column becomes key data. For example, with TicketId then
                    // OwnerPersonId, TicketId sets Ticket and OwnerPersonId stays a plain column.
                    if (KeyType == GridKeyType.Null)
                        {
                            if (column.Name.EndsWith("PersonId") || column.Name.EndsWith("TicketId") || column.Name.EndsWith("NodeId") || column.Name.EndsWith("LicenseId") || column.Name.EndsWith("ProductId"))
                            {
                                AddDataColumn(column.Name, true);
                                if (column.Name.EndsWith("PersonId"))
                                    this.KeyType = GridKeyType.Person;
                                if (column.Name.EndsWith("TicketId"))
                                    this.KeyType = GridKeyType.Ticket;
                                if (column.Name.EndsWith("NodeId"))
                                    this.KeyType = GridKeyType.Node;
                                if (column.Name.EndsWith("LicenseId"))
                                    this.KeyType = GridKeyType.SoftwareLicense;
                                if (column.Name.EndsWith("ProductId"))
                                    this.KeyType = GridKeyType.Product;
                            }
                        }
                }
                return;
            }
        }

        public override string DefaultSortExpression()
        {
            // Sorts by the first declared column, bracketed so that names with spaces or reserved
            // words still parse; DeclareColumns must have added at least one column.
            return "[" + this.Columns.FirstOrDefault().DisplayDbColumn + "]";
         }

        #endregion

        #region .. Inner classes ..
        public class DataQueryResultSelectResponse : SelectCallbackResponse
        {
            public DataQueryResultSelectResponse(DataQueryResultGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public DataQueryResultSelectResponse(CallbackModel model,
                                        DataQueryResultGrid grid,
                                        ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }
            protected override void FormatQuery()
            {
                DataQueryResultGrid grid = (DataQueryResultGrid)_grid;
                // Runs the stored text as it is; DeclareColumns must already have loaded
                // CustomQuery for this grid.
                _query = grid.CustomQuery;

                // These three parameters match the declaration list given to the describe
                // function, so the query runs with the same parameters it was described with.
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);

                _whereParameters.Add("customId", grid.CustomId, DbType.Int32);
            }
        }
        #endregion
    }
}
