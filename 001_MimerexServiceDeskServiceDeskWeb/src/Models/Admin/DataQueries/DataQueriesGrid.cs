/*
 * Defines the admin grid that lists saved data queries from the DataQuery table. The constructor
 * declares the columns and then loads the stored state for the profile. Selects go through
 * DataQueriesSelectResponse, whose SQL adds a computed State text column. For each row, RowClass
 * and CustomViewParameters read the IsEnabled and ErrorMessage values to style disabled rows and
 * pick the status icons.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries
{
	public class DataQueriesGrid : WebGrid
	{
		public const string PROFILE_NAME = @"Admin\DataQueriesGrid";

		public DataQueriesGrid() : base(PROFILE_NAME)
		{
			AllowHighlight = true;
			DeclareColumns();
			LoadState();
		}

		/// <summary>
		/// The additional data is ignored; this overload only chains to the parameterless
		/// constructor.
		/// </summary>
		public DataQueriesGrid(Dictionary<string, string> additionalData) : this() { }

		public override bool EmptyInitialSelect()
		{
			return true;
		}

		public override void LoadDefaultState()
		{
			LoadState(GetStateString(Localization.Admin_DataQueries_StateString));
		}

		#region callbacks

		public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
		{
			DataQueriesSelectResponse ret = new DataQueriesSelectResponse(this, ctx);
			// The initial select runs synchronously here, while callback selects go through
			// ExecuteAsync.
			ret.Execute();
			return ret;
		}

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
		{
			return new DataQueriesSelectResponse(model, this, ctx);
		}

		public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
		{
			CallbackResponse ret = null;

			// A null model yields null, and so does any callback other than SELECT.
			if (model == null)
				return null;
			
			if (model.callback == CallbackModel.Callbacks.SELECT)
			{
        ret = new DataQueriesSelectResponse(model, this, ctx);
        await ret.ExecuteAsync();
			}

			return ret;
		}
		#endregion

		public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
		{
			String cls = "";

			// Casts IsEnabled straight to bool, so every row must carry a non-null value; disabled
			// rows get the closed-ticket class with a trailing space.
			if ((!(bool)rowData["IsEnabled"]))
				cls += "grid-ticket-closed ";

			return cls;
		}

		public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
		{
			UrlHelper url = new UrlHelper(ctx.RequestContext);

			if (dbColumn == "State")
			{
				var param = new Dictionary<string, object>();

				List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();
				bool isBlocked = (bool)rowData["IsEnabled"];
				bool hasError = !String.IsNullOrEmpty((string)rowData["ErrorMessage"]);
				
				// An error message takes precedence and shows as a warning icon carrying the
				// message text. Without an error, a row whose IsEnabled is false gets the red
				// block icon and an enabled row gets none.
				if (!hasError)
				{
					if (!isBlocked)
						icons.Add(new Tuple<string, string, string>("StatusCircleBlock", "fabric-icon__red", Localization.Disabled));
				}
				else
				{
					icons.Add(new Tuple<string, string, string>("Warning", "fabric-icon__red", (string)rowData["ErrorMessage"]));
				}

				// For example, IsEnabled true with no message gives showText false and no icons,
				// while any error gives true.
				param.Add("showText", (!isBlocked || hasError));
				param.Add("icons", icons);
				return param;
			}

			return base.CustomViewParameters(dbColumn, rowData, ctx);
    }

		/// <summary>
		/// These values set each visible column's Index; the State column uses the IsEnabled slot.
		/// </summary>
		public enum ColumnIds
		{
			cCheckBoxSelect = 0,
			IsEnabled,
			Name,
			Description,
			HideInMenus
		}

		public override void DeclareColumns()
		{
			AddColumn("", "", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/CheckboxCell.cshtml",
			EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox,
			false, false).Index = ((int)ColumnIds.cCheckBoxSelect);

			AddColumn(Localization.State, "State", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
			EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft,
			false, false).Index = (int)ColumnIds.IsEnabled;

			AddColumn(Localization.Name, nameof(DataQuery.Name), SqlDbType.NVarChar, null,
			EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false).Index = (int)ColumnIds.Name;

			AddColumn(Localization.Description, nameof(DataQuery.Description), SqlDbType.NVarChar, null,
			EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false).Index = (int)ColumnIds.Description;

			AddColumn(Localization.AccountHidden, nameof(DataQuery.Hidden), SqlDbType.Bit, null, 
			EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false).Index = (int)ColumnIds.HideInMenus;

			// ErrorMessage and IsEnabled supply the rowData values that RowClass and
			// CustomViewParameters read.
			AddDataColumn(nameof(DataQuery.id), true);
			AddDataColumn(nameof(DataQuery.ErrorMessage), false);
			AddDataColumn(nameof(DataQuery.IsEnabled), false);
		}

		public override string DefaultSortExpression()
		{
			return $"[{nameof(DataQuery.Name)}] ASC";
		}

		#region selected table

		public class DataQueriesSelectResponse : SelectCallbackResponse
		{
			public DataQueriesSelectResponse(DataQueriesGrid grid, ControllerContext ctx) : base(grid, ctx) { }
			public DataQueriesSelectResponse(CallbackModel model, DataQueriesGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

			protected override void FormatQuery()
			{
				// State is Enabled when IsEnabled is 1 with no error message, Disabled when it is
				// 0 with none, and Error whenever a message exists; the localized words are
				// inlined into the SQL text.
				_query = $@"
SELECT *,
        case when IsEnabled = 1 and {nameof(DataQuery.ErrorMessage)} is null then '{Localization.Enabled}'
		when IsEnabled = 0 and {nameof(DataQuery.ErrorMessage)} is null then '{Localization.Disabled}'
		else '{Localization.Error}'
	end as [State]
FROM DataQuery
";
			}
		}

		#endregion

	}
}
