/*
 * A multi-select grid listing the ticket states of one process, except the given state and any
 * removed states, in their Order sequence. Each constructor stores ProcessId and StateId, applies
 * the same grid settings, declares the columns and loads the default state. InitialSelect runs the
 * first query and attaches both ids as additional parameters under the keys the dictionary
 * constructor parses. Later "select" callbacks run through AllowedStatesListSelectResponse, whose
 * FormatQuery reads both ids back from the grid as SQL parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class AllowedStatesList : WebGrid
	{

		#region Public Properties

		/// <summary>
		/// Every constructor passes this profile name to the WebGrid base.
		/// </summary>
		public const String PROFILE_NAME = "WebApp\\AllowedStatesList";

		public int ProcessId { get; set; }

		public int StateId { get; set; }

		#endregion

		#region Public Methods

		/// <summary>
		/// Unlike HandleCallbackAsync, this executes synchronously.
		/// </summary>
		public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
		{
			AllowedStatesListSelectResponse Response = new AllowedStatesListSelectResponse(this, ctx);
			Response.AdditionalParameters["processId"] = ProcessId.ToString();
			Response.AdditionalParameters["stateId"] = StateId.ToString();
			Response.Execute();
			return Response;
		}

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
		{
			return new AllowedStatesListSelectResponse(model, this, ctx);
		}

		/// <summary>
		/// Only the "select" callback is handled; any other callback name, like a null model,
		/// returns null.
		/// </summary>
		public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
		{
			CallbackResponse Response = null;
			if (model == null)
				return null;

			if (model.callback == "select")
			{
				Response = new AllowedStatesListSelectResponse(model, this, ctx);
				await Response.ExecuteAsync();
			}

			return Response;
		}

		#endregion

		#region Public Constructors

		/// <summary>
		/// A missing or non-integer key leaves that property at 0. For example,
		/// {"processId":"5","stateId":"x"} gives ProcessId 5 and StateId 0.
		/// </summary>
		public AllowedStatesList(Dictionary<string, string> additionalData)
			: base(PROFILE_NAME)
		{
			int processId;
			if (additionalData.ContainsKey("processId") && int.TryParse(additionalData["processId"], out processId))
				ProcessId = processId;

			int stateId;
			if (additionalData.ContainsKey("stateId") && int.TryParse(additionalData["stateId"], out stateId))
				StateId = stateId;

			// In all three constructors, columns are declared before NoNextLoad is set and before
			// the default state is loaded.
			ShowViews = false;
			Mode = SelectMode.Multi;
			QueryAll = true;

			DeclareColumns();
			NoNextLoad = true;
			LoadDefaultState();
		}

		public AllowedStatesList()
			: base(PROFILE_NAME)
		{
			ShowViews = false;
			Mode = SelectMode.Multi;
			QueryAll = true;

			DeclareColumns();
			NoNextLoad = true;
			LoadDefaultState();
		}

		public AllowedStatesList(int processId, int stateId)
			: base(PROFILE_NAME)
		{
			ProcessId = processId;
			StateId = stateId;

			ShowViews = false;
			Mode = SelectMode.Multi;
			QueryAll = true;

			DeclareColumns();
			NoNextLoad = true;
			LoadDefaultState();
		}

		#endregion

		#region WebGrid

		public override void LoadDefaultState()
		{
			// The state string comes from a localized resource, not from hard-coded text.
			LoadState(GetStateString(Localization.Admin_Process_AllowedStates_StateString), null);
		}

		public override void DeclareColumns()
		{
			// One visible, sortable, left-aligned state column; the data columns match the fields
			// FormatQuery selects, and only id is passed true.
			AddDbColumn(Localization.State, ColumnIds.TicketState, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

			AddDataColumn("id", true);
			AddDataColumn("TicketState", false);
			AddDataColumn("Order", false);
		}

		private enum ColumnIds
		{
			TicketState
		}

		public override string DefaultSortExpression()
		{
			// Order is bracketed because ORDER is a SQL keyword.
			return "[Order] ASC";
		}

		#endregion

		#region AllowedStatesListSelectResponse

		public class AllowedStatesListSelectResponse : SelectCallbackResponse
		{
			public AllowedStatesListSelectResponse(AllowedStatesList grid, ControllerContext ctx)
				: base(grid, ctx)
			{
				
			}

			public AllowedStatesListSelectResponse(CallbackModel model, AllowedStatesList grid, ControllerContext ctx)
				: base(model, grid, ctx)
			{

			}

			protected override void FormatQuery()
			{
				// Both ids are bound as Int32 parameters rather than concatenated into the SQL.
				// With ProcessId 3 and StateId 7, this lists every state with TicketTypeId 3 and a
				// null Removed, except id 7.
				_query = "\r\n\tselect id, TicketState, [Order]\r\nfrom TicketState\r\nwhere TicketTypeId = @processId and id <>@stateId and Removed is null";
				_whereParameters.Add("stateId", ((AllowedStatesList)_grid).StateId, DbType.Int32);
				_whereParameters.Add("processId", ((AllowedStatesList)_grid).ProcessId, DbType.Int32);
			}
		}

		#endregion
	}
}
