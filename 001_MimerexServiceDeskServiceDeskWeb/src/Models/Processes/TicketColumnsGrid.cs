/*
 * Lists the columns attached to one process, identified by ProcessId, as a grid with a selection
 * checkbox and a sortable name column. Both constructors declare the same columns, and only the
 * int constructor also loads saved grid state. The initial select and the select callbacks each
 * build a TicketColumnsSelectResponse, which reads ProcessId back from the grid to filter its SQL
 * query. The name cells render as links to the column's CustomItem page.
 */
using System.Data;
using System.Data.SqlClient;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
	[AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
	public class TicketColumnsGrid : WebGrid
	{
		#region Public Methods

		public const string PROFILE_NAME = "Hd\\TicketTypeColPP";

		public int ProcessId { get; private set; }

		public TicketColumnsGrid(int id) : base(PROFILE_NAME)
		{
			this.ProcessId = id;
			this.AllowHighlight = true;
			this.AllowClickToUrl = true;

			DeclareColumns();
			LoadState();
		}

		public TicketColumnsGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
		{
			// A missing or non-numeric "processId" entry yields 0, so {"processId":"12"} gives 12
			// and {"processId":"abc"} gives 0. Unlike the int constructor, this one does not call
			// LoadState.
			this.ProcessId = additionalData.ContainsKey("processId") && int.TryParse(additionalData["processId"], out int processId) ? processId : 0;
			DeclareColumns();
		}

		public override bool EmptyInitialSelect()
		{
			return true;
		}

		public override void LoadDefaultState()
		{
			this.LoadState(GetStateString(Localization.Admin_TicketColumns_StateString), null);
		}

		public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
		{
			var response = new TicketColumnsSelectResponse(this, ctx);
			// Uses the same "processId" key that the dictionary constructor reads, so a grid
			// rebuilt from these parameters gets the same ProcessId.
			response.AdditionalParameters["processId"] = this.ProcessId.ToString();

			response.Execute();
			return response;
		}

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
		{
			return new TicketColumnsSelectResponse(model, this, ctx);
		}

		public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
		{
			CallbackResponse response = null;

			// A null model produces no response at all.
			if (model == null)
			{
				return null;
			}

			// Only the "select" callback is handled. Any other callback name falls through and
			// returns null.
			if (model.callback == "select")
			{
				response = new TicketColumnsSelectResponse(model, this, ctx);
				await response.ExecuteAsync();
			}

			return response;
		}

		public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
		{
			var urlHelper = new UrlHelper(ctx.RequestContext);
			// For the name column, the link target comes from the row's iColumnId. The link is
			// shown only when sTable is not "tHdTicket".
			if (dbColumn == nameof(ColumnIds.colname))
			{
				return new Dictionary<string, object>
				{
					{ "text", ((string)rowData[nameof(ColumnIds.colname)]) },
					{ "url", (urlHelper.DefaultAction("Index", "CustomItem", new { id = (int?)rowData["iColumnId"] })) },
					{ "openNewTab", true },
					{ "hiddenLink", true },
					{ "showLink", ((string)rowData["sTable"]) != "tHdTicket" }
				};
			}

			return base.CustomViewParameters(dbColumn, rowData, ctx);
		}
		#endregion

		#region Virtual Methods

		public override void DeclareColumns()
		{
			AddCheckboxColumn(ColumnIds.cCheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);

			AddDbColumn(Localization.Name, ColumnIds.colname, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml",
				EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

			// relid carries the TicketTypeColumn row id (tt.id) selected by the query.
			AddDataColumn("relid", true);
			AddDataColumn("sTable", false);
			AddDataColumn("iColumnId", false);
		}
		public override string DefaultSortExpression()
		{
			// Sorts by the colname alias from the query, so the string is "colname ASC".
			return nameof(ColumnIds.colname) + " ASC";
		}
		#endregion

		public enum ColumnIds
		{
			colname,
			empty01,
			cCheckBoxSelect,
		}

		public class TicketColumnsSelectResponse : SelectCallbackResponse
		{
			public TicketColumnsSelectResponse(TicketColumnsGrid grid, ControllerContext ctx)
				: base(grid, ctx)
			{
			}

			public TicketColumnsSelectResponse(CallbackModel model, TicketColumnsGrid grid, ControllerContext ctx)
				: base(model, grid, ctx)
			{
			}

			protected override void FormatQuery()
			{
				// Columns whose Removed value is set are excluded, leaving only active columns
				// linked to the ticket type.
				_query = @"
select tt.id as relid, col.iColumnId, col.sTitle as colname, col.sTable
from TicketTypeColumn as tt
join tColumn as col on tt.ColumnId = col.iColumnId
where tt.TicketTypeId = @ProcessId and col.Removed is null";

				// The process id is bound as the @ProcessId parameter, not written into the SQL
				// text.
				_whereParameters.Add("ProcessId", ((TicketColumnsGrid)_grid).ProcessId);
			}
		}
	}
}
