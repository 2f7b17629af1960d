using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Filter;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    /// <summary>
    /// Loads a page of the grid's rows: the grid's query (FormatQuery) wrapped with the view's
    /// filters, sort and paging, and renders the rows.
    /// </summary>
    public abstract class SelectCallbackResponse : CallbackResponse
    {
        /// <summary>
        /// Rows of one page when the client does not say.
        /// </summary>
        public const int DefaultRecordsPerSelect = 100;

        /// <summary>
        /// At most this many values are offered for a column's filter (one more tells the client
        /// that there are more).
        /// </summary>
        public const int MaxPossibleValues = 2001;

        private const string ArchiveValueSuffix = @"\Archive";

        protected ControllerContext _ctx;

        [NonSerialized]
        public string _query;

        [NonSerialized]
        public DynamicParameters _whereParameters;

        /// <summary>
        /// The filters of the view as a condition on the columns of the grid's query ("" when none).
        /// </summary>
        [NonSerialized]
        protected string _whereExpression;

        /// <summary>
        /// Closed rows older than this many months are the archive (0: no archive); set by
        /// FormatQuery of the grids that have one.
        /// </summary>
        [NonSerialized]
        protected int _archiveMonths;

        /// <summary>
        /// 1: the archive choice came with the callback and is saved as the person's last choice.
        /// </summary>
        [NonSerialized]
        protected int _archiveFromModel;

        [NonSerialized]
        public IEnumerable<object> possibleValues;

        private string _possibleValuesColumn;

        /// <summary>
        /// Initial select: the rows the page renders with the grid.
        /// </summary>
        public SelectCallbackResponse(WebGrid grid, ControllerContext ctx) : this(null, grid, ctx)
        {
        }

        /// <summary>
        /// Select callback.
        /// </summary>
        public SelectCallbackResponse(CallbackModel model, WebGrid grid, ControllerContext ctx) : base(model, grid)
        {
            _ctx = ctx;
            _whereParameters = new DynamicParameters();
            _whereExpression = "";
            // A callback's view comes from its model (UpdateRequestedView); the initial select
            // shows the grid's active view.
            if (model == null)
                RequestedView = grid.ActiveView;
            StartRow = (model?.startRow ?? 0) + 1;
            RecordsPerSelect = model != null && model.recordsPerSelect > 0 ? model.recordsPerSelect : DefaultRecordsPerSelect;
            _archiveFromModel = model != null && model.archive >= 0 ? 1 : 0;
            if (model != null && model.removed == 1)
                grid.ShowRemoved = true;
        }

        #region results

        /// <summary>
        /// RowNumber (1 based) of the first row of the page.
        /// </summary>
        public int StartRow { get; private set; }

        public int RecordsPerSelect { get; private set; }

        /// <summary>
        /// When set, the page query returns at most this many rows (TOP).
        /// </summary>
        protected int? TopSelectOverride { get; set; }

        /// <summary>
        /// Rows that pass the filters (all pages).
        /// </summary>
        public int RowCount { get; private set; }

        /// <summary>
        /// The rows of the page, each a tr element.
        /// </summary>
        public string Html { get; private set; }

        public List<string> HtmlRowsList { get; private set; }

        [NonSerialized]
        public List<IDictionary<string, object>> Records;

        #endregion

        #region query

        /// <summary>
        /// Sets _query (and its parameters in _whereParameters) to the grid's rows before filters,
        /// sort and paging; the filters and the sort refer to the columns it returns.
        /// </summary>
        protected abstract void FormatQuery();

        public void BuildQuery()
        {
            _whereExpression = "";
            PrepareWhere();
            FormatQuery();
            WrapQuery();
        }

        /// <summary>
        /// The filters of the requested view's columns, joined with AND, into _whereExpression; their
        /// values go into _whereParameters.
        /// </summary>
        protected void PrepareWhere()
        {
            View view = RequestedView ?? _grid.ActiveView;
            if (view == null || !view.FilterActive)
                return;

            List<string> conditions = new List<string>();
            foreach (Column column in view.Columns)
            {
                if (string.IsNullOrEmpty(column.Filter) || column.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter))
                    continue;
                // The values of a column are offered under the other columns' filters only.
                if (_possibleValuesColumn != null && column.Definition.DisplayDbColumn == _possibleValuesColumn)
                    continue;

                string condition = new Parser(column.Definition, column.Filter).Parse(_whereParameters);
                if (!string.IsNullOrEmpty(condition))
                    conditions.Add(condition);
            }
            _whereExpression = string.Join(" AND ", conditions);
        }

        /// <summary>
        /// The columns the wrapped query returns: the row's number in the sort, the number of all
        /// rows, the view's visible columns and the grid's data columns.
        /// </summary>
        protected string ColumnList
        {
            get
            {
                List<string> list = new List<string> { "ROW_NUMBER() OVER (ORDER BY " + SortExpression + ") AS RowNumber" };
                if (_grid.CountTotalItems)
                    list.Add("COUNT(*) OVER () AS TotalRowCount");
                foreach (ColumnDefinition definition in FetchedColumns())
                    list.Add(definition.ExpressionOrColumn + " AS " + definition.EscapedDisplayDbColumn);
                return string.Join(", ", list);
            }
        }

        /// <summary>
        /// The escaped names of the columns in ColumnList.
        /// </summary>
        private IEnumerable<string> ColumnNames()
        {
            yield return "RowNumber";
            if (_grid.CountTotalItems)
                yield return "TotalRowCount";
            foreach (ColumnDefinition definition in FetchedColumns())
                yield return definition.EscapedDisplayDbColumn;
        }

        private string SortExpression
        {
            get
            {
                View view = RequestedView ?? _grid.ActiveView;
                return view != null ? view.SortExpression : _grid.DefaultSortExpression();
            }
        }

        private IEnumerable<ColumnDefinition> FetchedColumns()
        {
            View view = RequestedView ?? _grid.ActiveView;
            IEnumerable<ColumnDefinition> visible = view?.VisibleColumns.Select(c => c.Definition) ?? Enumerable.Empty<ColumnDefinition>();
            return visible.Concat(_grid.Columns.Where(c => !c.Display))
                .Where(c => !string.IsNullOrEmpty(c.DisplayDbColumn) && !c.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox))
                .GroupBy(c => c.DisplayDbColumn, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First());
        }

        /// <summary>
        /// Wraps _query with the filters, the sort and the page (@StartRec to @EndRec; all rows when
        /// @EndRec is null).
        /// </summary>
        protected virtual void WrapQuery()
        {
            AddArchiveParameters();

            _query = @"
select " + (TopSelectOverride.HasValue ? "TOP " + TopSelectOverride.Value + " " : "") + string.Join(", ", ColumnNames().Select(c => "NumberedQuery." + c)) + @" from (
    select
        " + ColumnList + @"
    from
        (" + _query + @") OriginalQuery
    " + (string.IsNullOrEmpty(_whereExpression) ? "" : "where " + _whereExpression) + @"
) NumberedQuery
where NumberedQuery.RowNumber >= @StartRec and (@EndRec is null or NumberedQuery.RowNumber <= @EndRec)
order by NumberedQuery.RowNumber ASC" + (_grid.OptimizeForUnknown ? @"
option (optimize for unknown)" : "");

            _whereParameters.Add("StartRec", StartRow, DbType.Int32);
            _whereParameters.Add("EndRec", _grid.QueryAll ? (int?)null : StartRow + RecordsPerSelect - 1, DbType.Int32);
        }

        /// <summary>
        /// Wraps _query so that it returns the distinct values of the requested column under the
        /// other filters, sorted.
        /// </summary>
        protected virtual void WrapQueryForPossibleValues()
        {
            AddArchiveParameters();

            string column = EscapeColumnName(GetColumnDbName());
            _query = "select TOP " + MaxPossibleValues + @" NumberedQuery.* from (
    select distinct
        " + column + @"
    from
        (" + _query + @") OriginalQuery
    " + (string.IsNullOrEmpty(_whereExpression) ? "" : "where " + _whereExpression) + @"
) NumberedQuery ORDER BY NumberedQuery." + column + " ASC";
        }

        /// <summary>
        /// The grids with an archive filter on @archiveMonths and @archiveBit (1: the archive is
        /// left out, which is the default; the client's archive 1 shows it). With no archive
        /// months set the filter lets every row through.
        /// </summary>
        private void AddArchiveParameters()
        {
            if (_archiveMonths <= 0)
            {
                _whereParameters.Add("archiveMonths", 0, DbType.Int32);
                _whereParameters.Add("archiveBit", 0, DbType.Int32);
                return;
            }

            if (Archive < 0)
                Archive = LoadLastArchive() ?? 0;
            else if (_archiveFromModel == 1)
                SaveLastArchive(Archive);

            _whereParameters.Add("archiveMonths", _archiveMonths, DbType.Int32);
            _whereParameters.Add("archiveBit", Archive == 1 ? 0 : 1, DbType.Int32);
        }

        private int? LoadLastArchive()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int?>(
                    "SELECT IntValue FROM ProfileValue WHERE PersonId = @personId AND ValueName = @name AND [Backup] = 0",
                    new { personId = PersonPrincipal.CurrentPersonId, name = _grid.FullName + ArchiveValueSuffix }, scope.Transaction).FirstOrDefault();
            }
        }

        private void SaveLastArchive(int archive)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                object values = new { personId = PersonPrincipal.CurrentPersonId, name = _grid.FullName + ArchiveValueSuffix, archive };
                if (scope.Connection.Execute("UPDATE ProfileValue SET IntValue = @archive WHERE PersonId = @personId AND ValueName = @name AND [Backup] = 0", values, scope.Transaction) == 0)
                    scope.Connection.Execute("INSERT INTO ProfileValue (PersonId, ValueName, StringValue, IntValue, [Backup]) VALUES (@personId, @name, NULL, @archive, 0)", values, scope.Transaction);
            }
        }

        /// <summary>
        /// Adds to _query, for each object-property column (prefix + the property's id) that the
        /// view shows (all of them when onlyVisibleColumns is false), the node's value of the
        /// property; _query must return the node as NodeId. parentObjectId: the values the nodes
        /// have under that parent object, else their own values.
        /// </summary>
        protected void AddNodePropertiesToQuery(string prefix, bool onlyVisibleColumns = true, int? parentObjectId = null)
        {
            View view = RequestedView ?? _grid.ActiveView;
            IEnumerable<ColumnDefinition> columns = onlyVisibleColumns
                ? view?.VisibleColumns.Select(c => c.Definition) ?? Enumerable.Empty<ColumnDefinition>()
                : _grid.Columns;

            List<string> select = new List<string> { "NodeProperties.*" };
            foreach (ColumnDefinition column in columns.Where(c => c.DisplayDbColumn != null && c.DisplayDbColumn.StartsWith(prefix)))
            {
                if (!int.TryParse(column.DisplayDbColumn.Substring(prefix.Length), out int kindId))
                    continue;
                select.Add("(select top 1 p.txtValue from tblProperty p where p.lintNodeId = NodeProperties.NodeId and p.lintKindId = " + kindId +
                    " and (p.ParentNodeId = @nodePropertiesParentId or (p.ParentNodeId is null and @nodePropertiesParentId is null)) order by p.intNameOrder) as " +
                    column.EscapedDisplayDbColumn);
            }
            if (select.Count == 1)
                return;

            _query = "select " + string.Join(", ", select) + " from (" + _query + ") NodeProperties";
            _whereParameters.Add("nodePropertiesParentId", parentObjectId, DbType.Int32);
        }

        /// <summary>
        /// The custom columns of the view (see WebGrid.AddCustomColumns), each after a comma.
        /// </summary>
        protected string SelectCustomColumns()
        {
            return _grid.SelectCustomColumns();
        }

        public static string EscapeColumnName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        #endregion

        #region execution

        public override void Execute()
        {
            UpdateRequestedView();
            RequestedView = RequestedView ?? _grid.ActiveView;
            BuildQuery();
            ExecuteQuery();
        }

        public override async Task ExecuteAsync()
        {
            UpdateRequestedView();
            RequestedView = RequestedView ?? _grid.ActiveView;
            BuildQuery();
            await ExecuteQueryAsync();
        }

        protected void ExecuteQuery()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                IEnumerable<dynamic> records = scope.Connection.Query<dynamic>(new CommandDefinition(_query, _whereParameters, scope.Transaction, 300));
                FillRecords(records);
            }
        }

        protected async Task ExecuteQueryAsync()
        {
            // Mono ends the query's await on a thread without the request's HttpContext, which the rows' cell views and
            // the person's values read: it is given back there.
            HttpContext context = HttpContext.Current;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                try
                {
                    IEnumerable<dynamic> records = await scope.Connection.QueryAsync<dynamic>(new CommandDefinition(_query, _whereParameters, scope.Transaction, 300, cancellationToken: _grid.currentCancellationToken));
                    HttpContext.Current = context;
                    FillRecords(records);
                }
                catch (TaskCanceledException)
                {
                    // The client went away or a newer select replaced this one.
                }
                catch (Microsoft.Data.SqlClient.SqlException)
                {
                    if (!_grid.currentCancellationToken.IsCancellationRequested)
                        throw;
                }
            }
        }

        /// <summary>
        /// The values of the requested column (additional parameter "__column": the column's id)
        /// under the other filters of the callback's view.
        /// </summary>
        public void ExecuteForPossibleValues()
        {
            RequestedView = _model != null ? new View(_model, _grid) : _grid.ActiveView;
            _possibleValuesColumn = GetColumnDbName();
            _whereExpression = "";
            PrepareWhere();
            FormatQuery();
            WrapQueryForPossibleValues();

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                possibleValues = scope.Connection.Query<dynamic>(new CommandDefinition(_query, _whereParameters, scope.Transaction, 300))
                    .Select(r => ((IDictionary<string, object>)r).Values.FirstOrDefault())
                    .ToList();
            }
        }

        /// <summary>
        /// The database column of the column whose values are asked for.
        /// </summary>
        protected string GetColumnDbName()
        {
            if (_possibleValuesColumn != null)
                return _possibleValuesColumn;

            TryGetParameter("__column", out string id);
            ColumnDefinition definition = _grid.Columns.FirstOrDefault(c => c.Id == id) ?? _grid.Columns.FirstOrDefault(c => c.DisplayDbColumn == id);
            if (definition == null)
                throw new ArgumentException("Unknown column " + id);
            _possibleValuesColumn = definition.DisplayDbColumn;
            return _possibleValuesColumn;
        }

        /// <summary>
        /// Keeps the rows and renders each as a tr of the view's columns.
        /// </summary>
        protected void FillRecords(IEnumerable<dynamic> records)
        {
            Records = records.Cast<IDictionary<string, object>>().ToList();
            _grid.Records = Records;

            if (Records.Count == 0)
                RowCount = 0;
            else if (_grid.CountTotalItems && Records[0].TryGetValue("TotalRowCount", out object total) && total != null)
                RowCount = Convert.ToInt32(total);
            else
                RowCount = StartRow - 1 + Records.Count;

            HtmlRowsList = new List<string>();
            if (_grid.GetDataOnly)
            {
                Html = string.Empty;
                return;
            }

            View view = RequestedView ?? _grid.ActiveView;
            Dictionary<string, IView> viewCache = new Dictionary<string, IView>();
            // The data columns (never shown): a row carries them, for the page's commands to post to their actions.
            List<string> data = _grid.Columns.Where(c => !c.Display).Select(c => c.DisplayDbColumn).Distinct().ToList();
            foreach (IDictionary<string, object> row in Records)
            {
                using (StringWriter writer = new StringWriter())
                {
                    CellHelper cells = new CellHelper(writer, _grid, _ctx, viewCache);
                    object key = null;
                    if (_grid.KeyColumn != null)
                        row.TryGetValue(_grid.KeyColumn.DisplayDbColumn, out key);
                    string rowClass = _grid.RowClass(row, _ctx);
                    if (key != null && _grid.SelectedKeyValues.Contains(key.ToString()))
                        rowClass += " selected";
                    writer.Write("<tr class=\"" + HttpUtility.HtmlAttributeEncode(rowClass) + "\"");
                    if (key != null)
                        writer.Write(" data-key=\"" + HttpUtility.HtmlAttributeEncode(key.ToString()) + "\"");
                    writer.Write(" data-row=\"" + HttpUtility.HtmlAttributeEncode(Serializer.Serialize(data.ToDictionary(c => c, c => row.TryGetValue(c, out object value) ? value : null))) + "\"");
                    writer.Write(">");
                    foreach (Column column in view?.Columns ?? new List<Column>())
                        cells.RenderCell(column, row);
                    writer.Write("</tr>");
                    HtmlRowsList.Add(writer.ToString());
                }
            }
            Html = string.Concat(HtmlRowsList);
        }

        #endregion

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
                relationsBrowsing = _grid.ActiveView?.RelationsBrowsing ?? false,
                callbackType = Callback
            });
        }

        public override AppOperation GetAppOperation()
        {
            return new AppOperation(AppOperation.OperationType.WebAppNone, true, false);
        }

        public override AppOperationData[] GetAppOperationData()
        {
            return new[] { new AppOperationData("Grid", _grid.Name), new AppOperationData("Rows", RowCount) };
        }
    }
}
