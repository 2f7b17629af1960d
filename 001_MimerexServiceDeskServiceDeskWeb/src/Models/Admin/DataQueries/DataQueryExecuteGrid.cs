/*
 * Shows the results of an admin-defined SQL query in a grid whose columns come from the query
 * itself. DeclareColumns asks SQL Server to describe the query's first result set and adds one
 * column per result column, and the default state then lists those columns. The initial response
 * carries the query text protected by SecureHelper, and the additionalData constructor unprotects
 * it before declaring columns. Each select runs the query with personId, localeId and customId
 * parameters.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using System.Data;
using System.Text;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries
{
  public class DataQueryExecuteGrid : WebGrid
  {
    public const string PROFILE_NAME = @"Admin\DataQueryExecuteGrid";

    public string CustomQuery { set; get; }

    #region Constructors

    /// <summary>
    /// Leaves CustomQuery, the columns and the state unset.
    /// </summary>
    public DataQueryExecuteGrid() : base(PROFILE_NAME)
    {
    }

    public DataQueryExecuteGrid(string query) : base(PROFILE_NAME)
    {
      CustomQuery = query;
      AllowHighlight = true;
      DeclareColumns();
      LoadDefaultState();
    }

    public DataQueryExecuteGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
    {
      // Without a Query entry, CustomQuery stays null when DeclareColumns runs.
      if (additionalData.ContainsKey(@"Query"))
      {
        CustomQuery = SecureHelper.UnprotectString(additionalData[@"Query"]);
      }

      AllowHighlight = true;
      DeclareColumns();
      LoadDefaultState();
    }
    #endregion
    public override bool EmptyInitialSelect()
    {
      return true;
    }

    public override void LoadDefaultState()
    {
      string viewStateString = "<View View=/q" + Localization.Basic + "/q Filter=/q1/q>" + ColumnString() + "<//View>";
      // The state text is assembled from a fixed layout, the localized Basic view name and the
      // column entries from ColumnString, then passed to GetStateString.
      LoadState(GetStateString("#cpp:" + "<State>" + "<GridCtrl TreeVisible=/q0/q TreeWidth=/q0,33/q AutoRefresh=/q0/q AutoRefreshPeriod=/q30/q FindFlags=/q1/q>" + "<Tree Tree=/qBasic tree/q TreeTemplateId=/q0/q Selected=/q1/q //>" + viewStateString + "<//GridCtrl>" + "<//State>;"));
    }


    private string ColumnString()
    {
      StringBuilder retVal = new StringBuilder();
      foreach (var column in Columns)
      {
        // Columns whose DbType is String get width 200, and all others get 100.
        var width = column.DbType == DbType.String ? 200 : 100;
        retVal.Append($"<Column ColumnId=/q{column.Index}/q Visible=/q1/q Width=/q{width}/q//>");
      }

      return retVal.ToString();
    }

    public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
    {
      DataQueryExecuteSelectResponse ret = new DataQueryExecuteSelectResponse(this, ctx);
      ret.Execute();
      // The query is protected only after Execute and returned under the Query key, the same key
      // the additionalData constructor reads back.
      ret.AdditionalParameters["Query"] = SecureHelper.ProtectString(CustomQuery);
      return ret;
    }

    public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
    {
      return new DataQueryExecuteSelectResponse(model, this, ctx);
    }

    public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
    {
      CallbackResponse ret = null;

      if (model == null)
        return null;

      if (model.callback == CallbackModel.Callbacks.SELECT)
      {
        ret = new DataQueryExecuteSelectResponse(model, this, ctx);
        await ret.ExecuteAsync();
      }

      return ret;
    }

    public override void DeclareColumns()
    {
      using (ScopeInfo ctx = ConnectionScope.Get())
      {
        // sys.dm_exec_describe_first_result_set describes the query without running it. The
        // declared parameter list lets @personId, @localeId and @customId in the query text
        // resolve. Joining sys.types on user_type_id turns type ids into names, and error rows are
        // kept with an empty type.
        string columnsQuery = @"select distinct 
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

        var res = ctx.Connection.Query<ColumnTypes>(
          columnsQuery,
          new { query = CustomQuery, personId = PersonPrincipal.CurrentPersonId, localeId = PersonPrincipal.CurrentPerson.LocaleId(), customId = 0 },
          ctx.Transaction
        );

        // Any describe error, such as a syntax error in the saved query, aborts construction with
        // an InvalidExpressionException that carries the first error message.
        if (res.Any(x => x.HasError))
        {
          throw new InvalidExpressionException(res.FirstOrDefault(x => x.HasError).ErrorMessage);
        }

        foreach (var item in res)
        {
          // The column Index is the result ordinal, and the column name serves as both caption and
          // data column.
          AddColumn(item.Name, item.Name, item.DbType, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft)
              .Index = item.Order;
        }
      }
    }

    public override string DefaultSortExpression()
    {
      // Sorts by the first declared column with no direction given; with no columns the result is
      // "[]".
      return @"[" + Columns?.FirstOrDefault()?.DisplayDbColumn + @"]";
    }

    public class DataQueryExecuteSelectResponse : SelectCallbackResponse
    {
      public DataQueryExecuteSelectResponse(DataQueryExecuteGrid grid, ControllerContext ctx) : base(grid, ctx) { }
      public DataQueryExecuteSelectResponse(CallbackModel model, DataQueryExecuteGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

      protected override void FormatQuery()
      {
        // The saved query text runs as is, with the three parameters it may reference; customId is
        // always 0.
        _query = ((DataQueryExecuteGrid)_grid).CustomQuery;
        _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
        _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
        _whereParameters.Add("customId", 0, DbType.Int32);
      }
    }
  }
}
