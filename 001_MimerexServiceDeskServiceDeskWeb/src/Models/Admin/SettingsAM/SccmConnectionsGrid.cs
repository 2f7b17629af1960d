/*
 * Lists the stored Sccm connections, one row per connection, with the connection kind name,
 * connection string, URL and user name. Unlike the property-definition grids, it takes no filter:
 * the dictionary constructor ignores its argument and chains to the parameterless one, and the
 * query binds no parameters. The first render runs a select synchronously through InitialSelect,
 * and "select" callbacks build a new response and run it asynchronously.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM
{
    public class SccmConnectionsGrid : WebGrid
    {
        /// <summary>
        /// Unlike the property-definition grids, this constructor does not set ProfileType.
        /// </summary>
        public SccmConnectionsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;

            DeclareColumns();
            LoadState();
        }

        public const string PROFILE_NAME = @"Admin\SccmConnectionsList";

        /// <summary>
        /// The additional data is ignored, so a callback builds the same grid as the first render.
        /// </summary>
        public SccmConnectionsGrid(Dictionary<string, string> additionalData) : this()
        {
        }

        /// <summary>
        /// CheckBoxSelect is 0, and the data columns are 1 to 4 in the order they are declared.
        /// </summary>
        public enum ColumnIds : int
        {
            CheckBoxSelect = 0,

            ConnectionKind,
            ConnectionString,
            Url,
            Username
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_SccmConnections_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // No additional parameters are set, because the query has nothing to filter on.
            var resp = new SccmConnectionSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SccmConnectionSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            // A null model returns null, and only "select" builds a response.
            if (model == null) return null;

            if (model.callback == "select")
            {
                resp = new SccmConnectionSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn(ColumnIds.CheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn(Localization.ConnectionKind, ColumnIds.ConnectionKind, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            AddDbColumn(Localization.ConnectionString, ColumnIds.ConnectionString, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            AddDbColumn(Localization.Url, ColumnIds.Url, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable 
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            AddDbColumn(Localization.Username, ColumnIds.Username, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            // The hidden id column is also the default sort key.
            AddDataColumn("id", true);
        }

        public override string DefaultSortExpression()
        {
            // Rows are listed by ascending connection id.
            return "id ASC";
        }

        public class SccmConnectionSelectResponse : SelectCallbackResponse
        {
            public SccmConnectionSelectResponse(SccmConnectionsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {

            }

            public SccmConnectionSelectResponse(CallbackModel model, SccmConnectionsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {

            }

            protected override void FormatQuery()
            {
                // The inner join leaves out any connection whose SccmConnectionKindId has no
                // matching row in SccmConnectionKind.
                _query = @"
                    select C.id, CK.Name as ConnectionKind, C.ConnectionString, C.Url, C.Username
                    from SccmConnection C
                    join SccmConnectionKind CK on C.SccmConnectionKindId = CK.id";
            }
        }
    }
}
