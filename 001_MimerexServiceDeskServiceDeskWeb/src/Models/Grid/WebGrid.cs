using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Dapper;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Xml;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    /// <summary>
    /// A list on a page: its columns, the user's views of them (filters, sort, widths) kept in the
    /// person's profile, and the callbacks that load its rows.
    /// </summary>
    public abstract class WebGrid
    {
        /// <summary>
        /// Profile values of the grids are stored under this key followed by the grid's name.
        /// </summary>
        public const string ProfilePath = @"Software\ALC\Service Desk\Layout\";

        /// <summary>
        /// Persons whose profiles hold the default grid states; the value is their
        /// PersonBehaviorId.
        /// </summary>
        public enum GridProfileType
        {
            SD = 2,
            AM = 3
        }

        public enum SelectMode
        {
            Single = 0,
            Multi = 1
        }

        // Table aliases of the custom-column tables; the selects join the tables under these names.
        public const string PrefixTicket = "CHDT";
        public const string PrefixUser = "CPUSER";
        public const string PrefixSolver = "CPSOLVER";
        public const string PrefixUserAccount = "CUSERACCOUNT";
        public const string PrefixSection = "CSECTION";
        public const string PrefixSla = "CSLA";
        public const string PrefixProduct = "CPC";
        public const string PrefixLicense = "CLICHIST";

        private const string StateFormatPrefix = "#cpp:";

        private readonly List<string> _customColumnPrefixes = new List<string>();
        private List<KeyValuePair<string, string>> _gridCtrlAttributes = new List<KeyValuePair<string, string>>();

        protected WebGrid(string name)
        {
            Name = name;
            Columns = new List<ColumnDefinition>();
            Views = new List<View>();
            PersistentViews = new List<View>();
            ProfileType = GridProfileType.SD;
            Mode = SelectMode.Single;
            ShowViews = true;
            AllowCompactMode = false;
            ViewOptions = new GridViewOptions();
            DisplayOptions = new TableDisplayOptions(false, false, false, false, false);
        }

        #region properties

        /// <summary>
        /// The grid's profile name, e.g. "Console\HdTicketListCtrl_AllRequest".
        /// </summary>
        public string Name { get; protected set; }

        public string FullName => ProfilePath + Name;

        public GridProfileType ProfileType { get; set; }

        public SelectMode Mode { get; set; }

        public List<ColumnDefinition> Columns { get; private set; }

        /// <summary>
        /// The data column that identifies a row; the sort always ends with it.
        /// </summary>
        public ColumnDefinition KeyColumn { get; private set; }

        /// <summary>
        /// The views as the user has them now, saved ones and unsaved changes.
        /// </summary>
        public List<View> Views { get; private set; }

        /// <summary>
        /// The views as they are saved in the person's profile.
        /// </summary>
        public List<View> PersistentViews { get; private set; }

        public View ActiveView { get; set; }

        /// <summary>
        /// The encoded state of Views, sent to the client and back with each callback.
        /// </summary>
        public string StateString { get; private set; }

        public bool ShowViews { get; set; }
        public bool AllowHighlight { get; set; }
        public bool AllowClickToUrl { get; set; }
        public bool AllowCompactMode { get; set; }
        public bool ShowRemoved { get; set; }

        /// <summary>
        /// Loads every row in one select, without paging.
        /// </summary>
        public bool QueryAll { get; set; }

        /// <summary>
        /// The client asks for no further pages.
        /// </summary>
        public bool NoNextLoad { get; set; }

        /// <summary>
        /// A select keeps the rows and renders no HTML (the export to Excel).
        /// </summary>
        public bool GetDataOnly { get; set; }

        /// <summary>
        /// The select is compiled for unknown parameter values (OPTION (OPTIMIZE FOR UNKNOWN)).
        /// </summary>
        public bool OptimizeForUnknown { get; set; }

        public TableDisplayOptions DisplayOptions { get; set; }

        public GridViewOptions ViewOptions { get; private set; }

        public CancellationToken currentCancellationToken;

        /// <summary>
        /// The rows of the last select, kept when GetDataOnly is set.
        /// </summary>
        public List<IDictionary<string, object>> Records { get; set; }

        /// <summary>
        /// Key values of the selected rows (a grid whose Mode is Multi).
        /// </summary>
        public List<string> SelectedKeyValues { get; } = new List<string>();

        /// <summary>
        /// Takes the selection that a form posted for the grid: the comma-separated key values in
        /// the field fieldName + ".SelectedKeyValues", or in selected when it is given.
        /// </summary>
        public void LoadSelected(string fieldName, string selected = null)
        {
            selected = selected ?? HttpContext.Current?.Request.Form[fieldName + ".SelectedKeyValues"];
            SelectedKeyValues.Clear();
            if (!string.IsNullOrEmpty(selected))
                SelectedKeyValues.AddRange(selected.Split(',').Where(v => v.Length > 0));
        }

        public virtual bool RefreshRowSupported => false;

        public virtual bool CheckOnlyRequester => false;

        public virtual bool CountTotalItems => true;

        /// <summary>
        /// The current person only requests (no role in any section) and the grid limits such
        /// persons.
        /// </summary>
        protected bool currentPersonOnlyUser => CheckOnlyRequester && !PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole();

        #endregion

        #region overridables

        public abstract void DeclareColumns();

        public abstract void LoadDefaultState();

        public abstract string DefaultSortExpression();

        public abstract SelectCallbackResponse InitialSelect(ControllerContext ctx);

        public abstract SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx);

        public abstract Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx);

        /// <summary>
        /// True: the page renders without rows, which come with the first select callback.
        /// </summary>
        public virtual bool EmptyInitialSelect()
        {
            return false;
        }

        /// <summary>
        /// Values for a cell view beyond the row; null when the cell needs none.
        /// </summary>
        public virtual Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            return null;
        }

        /// <summary>
        /// Classes of a row's tr element.
        /// </summary>
        public virtual string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            return AllowHighlight ? "highlight" : string.Empty;
        }

        /// <summary>
        /// The tooltip of a cell: its value as text.
        /// </summary>
        public virtual string TooltipText(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            return rowData != null && rowData.TryGetValue(dbColumn, out object value) ? value?.ToString() : null;
        }

        #endregion

        #region callbacks

        /// <summary>
        /// Answers the callbacks every grid shares (views, settings, values of a column, export);
        /// any other callback is a select of the grid's rows.
        /// </summary>
        public CallbackResponse HandleCallback(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse response;
            switch (model.callback)
            {
                case CallbackModel.Callbacks.GRID_SETTINGS:
                    response = new GridSettingsCallbackResponse(model, this, ctx);
                    break;
                case CallbackModel.Callbacks.SHARE_VIEW:
                    response = new GridShareViewCallbackResponse(model, this, ctx);
                    break;
                case CallbackModel.Callbacks.POSSIBLE_VALUES:
                    response = new GridColumnPossibleValuesCallbackResponse(model, this, ctx);
                    break;
                case CallbackModel.Callbacks.ANALYZE_IN_EXCEL:
                    response = new AnalyzeInExcelCallbackResponse(model, this, ctx);
                    break;
                case CallbackModel.Callbacks.COLUMNS_CHANGE:
                    response = new ColumnsChangeCallbackResponse(model, this);
                    break;
                case CallbackModel.Callbacks.UPDATE_VIEW:
                    response = new UpdateViewCallbackResponse(model, this);
                    break;
                default:
                    response = GetSelCallRes(model, ctx);
                    break;
            }
            response.Execute();
            return response;
        }

        /// <summary>
        /// The rows of the last select as an Excel workbook: one column for each visible column of
        /// the active view, with its caption in the first row.
        /// </summary>
        public MemoryStream AnalyzeInExcel(CallbackModel model)
        {
            View view = ActiveView ?? Views.FirstOrDefault();
            List<Column> columns = view == null
                ? new List<Column>()
                : view.VisibleColumns.Where(c => !c.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox)).ToList();

            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(string.IsNullOrEmpty(model?.viewName) ? "Grid" : SafeSheetName(model.viewName));

            ICellStyle dateStyle = workbook.CreateCellStyle();
            dateStyle.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm-dd hh:mm");

            IRow header = sheet.CreateRow(0);
            for (int i = 0; i < columns.Count; i++)
            {
                header.CreateCell(i, CellType.String).SetCellValue(columns[i].Definition.Caption ?? columns[i].Definition.DisplayDbColumn);
            }

            int rowIndex = 1;
            foreach (IDictionary<string, object> record in Records ?? new List<IDictionary<string, object>>())
            {
                IRow row = sheet.CreateRow(rowIndex++);
                for (int i = 0; i < columns.Count; i++)
                {
                    record.TryGetValue(columns[i].Definition.DisplayDbColumn, out object value);
                    switch (value)
                    {
                        case null:
                            break;
                        case DateTime date:
                            ICell dateCell = row.CreateCell(i, CellType.Numeric);
                            dateCell.SetCellValue(PersonPrincipal.CurrentPerson.ConvertUtcDateToLocal(date));
                            dateCell.CellStyle = dateStyle;
                            break;
                        case bool flag:
                            row.CreateCell(i, CellType.Boolean).SetCellValue(flag);
                            break;
                        case int _:
                        case long _:
                        case short _:
                        case byte _:
                        case double _:
                        case float _:
                        case decimal _:
                            row.CreateCell(i, CellType.Numeric).SetCellValue(Convert.ToDouble(value));
                            break;
                        default:
                            row.CreateCell(i, CellType.String).SetCellValue(value.ToString());
                            break;
                    }
                }
            }

            MemoryStream stream = new MemoryStream();
            workbook.Write(stream);
            return stream;
        }

        private static string SafeSheetName(string name)
        {
            // Excel refuses these characters and names over 31 characters.
            foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                name = name.Replace(c, '_');
            return name.Length > 31 ? name.Substring(0, 31) : name;
        }

        #endregion

        #region columns

        private ColumnDefinition Add(ColumnDefinition definition)
        {
            if (string.IsNullOrEmpty(definition.Id))
                definition.Id = definition.DisplayDbColumn;
            Columns.Add(definition);
            return definition;
        }

        /// <summary>
        /// Data columns are numbered from here, apart from the displayed columns, whose numbers
        /// (often the values of the grid's ColumnIds enum) the saved states refer to.
        /// </summary>
        private const int DataColumnIndexBase = 100000;

        private int _dataColumnCount;

        private int NextIndex()
        {
            List<int> displayed = Columns.Where(c => c.Display).Select(c => c.Index).ToList();
            return displayed.Count == 0 ? 0 : displayed.Max() + 1;
        }

        /// <summary>
        /// A displayed column whose id, index and database column come from a value of the grid's
        /// ColumnIds enum.
        /// </summary>
        public ColumnDefinition AddDbColumn<T>(string caption, T id, SqlDbType type = SqlDbType.NVarChar, string viewName = null,
            ColumnDefinition.EGridListHeaderDataFlag flags = ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignDefault,
            bool slow = false, bool orderNullLast = false, string customClass = null) where T : struct, Enum
        {
            string dbColumn = ToViewString(id);
            return Add(new ColumnDefinition(Convert.ToInt32(id), caption, dbColumn, type, null, viewName, flags, slow, orderNullLast, customClass) { Id = dbColumn });
        }

        /// <summary>
        /// A displayed column with the grid's default cell view for its type.
        /// </summary>
        public ColumnDefinition AddDbColumn<T>(string caption, T id, SqlDbType type, ColumnDefinition.EGridListHeaderDataFlag flags) where T : struct, Enum
        {
            return AddDbColumn(caption, id, type, null, flags);
        }

        /// <summary>
        /// The database column (and id) of a column declared with a value of the grid's ColumnIds
        /// enum.
        /// </summary>
        protected static string ToViewString<T>(T id) where T : struct, Enum
        {
            return id.ToString();
        }

        /// <summary>
        /// A displayed column named by its database column; its index follows the last column's.
        /// </summary>
        public ColumnDefinition AddColumn(string caption, string dbColumn, SqlDbType type = SqlDbType.NVarChar, string viewName = null,
            ColumnDefinition.EGridListHeaderDataFlag flags = ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignDefault,
            bool slow = false, bool orderNullLast = false, string customClass = null)
        {
            return Add(new ColumnDefinition(NextIndex(), caption, dbColumn, type, null, viewName, flags, slow, orderNullLast, customClass) { Id = dbColumn });
        }

        /// <summary>
        /// A column fetched with each row and never shown; isKey marks the column that identifies
        /// the row.
        /// </summary>
        public ColumnDefinition AddDataColumn(string dbColumn, bool isKey = false)
        {
            ColumnDefinition definition = Add(new ColumnDefinition(DataColumnIndexBase + _dataColumnCount++, dbColumn) { Id = dbColumn });
            if (isKey)
                KeyColumn = definition;
            return definition;
        }

        /// <summary>
        /// The selection checkbox column.
        /// </summary>
        public ColumnDefinition AddCheckboxColumn<T>(T id,
            ColumnDefinition.EGridListHeaderDataFlag flags = ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox) where T : struct, Enum
        {
            string dbColumn = ToViewString(id);
            return Add(new ColumnDefinition(Convert.ToInt32(id), string.Empty, dbColumn, SqlDbType.Bit, null, "~/Views/Shared/Grid/Cells/CheckboxCell.cshtml", flags) { Id = dbColumn });
        }

        /// <summary>
        /// The selection checkbox column of a grid without a ColumnIds enum.
        /// </summary>
        public ColumnDefinition AddCheckboxColumn(
            ColumnDefinition.EGridListHeaderDataFlag flags = ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox)
        {
            const string dbColumn = "cCheckBoxSelect";
            return Add(new ColumnDefinition(NextIndex(), string.Empty, dbColumn, SqlDbType.Bit, null, "~/Views/Shared/Grid/Cells/CheckboxCell.cshtml", flags) { Id = dbColumn });
        }

        /// <summary>
        /// One column for each custom column of a table (tColumn); the select reads them from the
        /// table joined under the alias prefix, as [prefix_column]. The caption is the column's
        /// title, after captionPrefix and before captionSuffix in brackets when these are given.
        /// </summary>
        public void AddCustomColumns(string table, string prefix, string captionPrefix = null, string captionSuffix = null)
        {
            if (!_customColumnPrefixes.Contains(prefix))
                _customColumnPrefixes.Add(prefix);

            foreach (tColumn column in tColumn.CustomColumns(table, true))
            {
                string caption = column.LocalizedTitle ?? column.sTitle ?? column.sColumn;
                if (!string.IsNullOrEmpty(captionPrefix))
                    caption = captionPrefix + " - " + caption;
                if (!string.IsNullOrEmpty(captionSuffix))
                    caption = caption + " (" + captionSuffix + ")";

                AddColumn(caption, CustomColumnName(prefix, column.sColumn), column.DbType, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            }
        }

        internal static string CustomColumnName(string prefix, string column)
        {
            return prefix + "_" + column;
        }

        /// <summary>
        /// The select list of the custom columns the active view shows, each after a comma
        /// ("" when there are none).
        /// </summary>
        internal string SelectCustomColumns()
        {
            StringBuilder select = new StringBuilder();
            IEnumerable<Column> visible = ActiveView?.VisibleColumns ?? new List<Column>();
            foreach (string prefix in _customColumnPrefixes)
            {
                foreach (Column column in visible.Where(c => c.Definition.DisplayDbColumn.StartsWith(prefix + "_")))
                {
                    string name = column.Definition.DisplayDbColumn.Substring(prefix.Length + 1);
                    select.Append(", ").Append(prefix).Append('.').Append(SelectCallbackResponse.EscapeColumnName(name))
                        .Append(" AS ").Append(column.Definition.EscapedDisplayDbColumn);
                }
            }
            return select.ToString();
        }

        /// <summary>
        /// One column for each object property (tblKind), named prefix + the property's id; its
        /// index is indexBase + the id when indexBase is given, else it follows the last column's.
        /// </summary>
        public void AddNodesProperties(string prefix, bool slow = false, int? indexBase = null)
        {
            int firstIndex = indexBase ?? NextIndex();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var kinds = scope.Connection.Query("select intKindId, txtName from tblKind order by txtName", transaction: scope.Transaction);
                foreach (var kind in kinds)
                {
                    int kindId = (int)kind.intKindId;
                    string dbColumn = prefix + kindId;
                    if (Columns.Any(c => c.DisplayDbColumn == dbColumn))
                        continue;
                    // Property values are stored as text (dates as "dd. MM. yyyy"), so the column
                    // is text whatever the property's data type.
                    ColumnDefinition definition = new ColumnDefinition(firstIndex + kindId, (string)kind.txtName, dbColumn,
                        SqlDbType.NVarChar, null, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, slow)
                    { Id = dbColumn };
                    Add(definition);
                }
            }
        }

        #endregion

        #region state

        /// <summary>
        /// Loads the current person's state of the grid.
        /// </summary>
        public void LoadState()
        {
            LoadState(PersonPrincipal.CurrentPersonId, null);
        }

        /// <summary>
        /// Loads the grid's views: from stateString (the client's state, with unsaved changes) when
        /// given, else from the person's profile, else the grid's default state. The profile gives
        /// the persistent views in each case.
        /// </summary>
        public void LoadState(int personId, string stateString)
        {
            string saved = LoadProfileValue(personId);
            if (!string.IsNullOrEmpty(saved))
            {
                LoadState(GetStateString(string.IsNullOrEmpty(stateString) ? saved : stateString), GetStateString(saved));
            }
            else
            {
                // Without a profile the default views are the persistent ones: those of the client's state when given, as
                // its page showed them (a default view names no id, so each load gives it another), but for others' shared views.
                LoadDefaultState();
                if (!string.IsNullOrEmpty(stateString))
                {
                    LoadState(GetStateString(stateString));
                    PersistentViews.RemoveAll(v => v.IsShared());
                }
            }
        }

        /// <summary>
        /// Loads the views from a state (the XML of GetStateString); persistentState gives the
        /// saved views, which are the same as the loaded ones when it is null.
        /// </summary>
        public void LoadState(string state, string persistentState = null)
        {
            Views = ReadViews(state, true, out View selected);
            PersistentViews = persistentState == null ? new List<View>(Views) : ReadViews(persistentState, false, out _);
            AddSharedViews();

            if (Views.Count == 0)
            {
                // No usable state: one view with every displayed column.
                View view = new View(Resources.Localization.Basic, this) { ViewId = Guid.NewGuid() };
                foreach (ColumnDefinition definition in Columns.Where(c => c.Display))
                    view.Columns.Add(new Column(definition));
                Views.Add(view);
                PersistentViews.Add(view);
            }

            ActiveView = selected ?? Views.FirstOrDefault(v => v.Index >= 0) ?? Views.First();
            StateString = CreateProfileValue(StateXml(Views, ActiveView));
        }

        private List<View> ReadViews(string state, bool readGridCtrl, out View selected)
        {
            List<View> views = new List<View>();
            selected = null;
            if (string.IsNullOrEmpty(state))
                return views;

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(state);
            }
            catch (XmlException)
            {
                return views;
            }

            XmlNode gridCtrl = doc.SelectSingleNode("State/GridCtrl");
            if (readGridCtrl && gridCtrl?.Attributes != null)
                _gridCtrlAttributes = gridCtrl.Attributes.Cast<XmlAttribute>().Select(a => new KeyValuePair<string, string>(a.Name, a.Value)).ToList();

            int index = 0;
            foreach (XmlNode node in doc.SelectNodes("State/GridCtrl/View"))
            {
                View view = new View(index, node, this, readGridCtrl);
                if (view.Index >= 0)
                    index++;
                views.Add(view);
                if (GetBoolAttribute(node, "Selected", false))
                    selected = view;
            }
            return views;
        }

        /// <summary>
        /// Views of this grid that others shared with the person, not yet among the views: they
        /// come unpinned.
        /// </summary>
        private void AddSharedViews()
        {
            int personId = PersonPrincipal.CurrentPersonId;
            GridService service = new GridService();
            List<SharedViewExtended> shared = CacheUtil.GetOrCreateCachedItem(View.SharedViewsCacheId, () => service.GetAllSharedViews());
            LazyLoadMap<int, List<int>> forUser = CacheUtil.GetOrCreateCachedItem(View.SharedViewsForUserCacheId,
                () => new LazyLoadMap<int, List<int>>(id => service.GetAllSharedViewsForUser(id)));
            List<int> ids = forUser.GetOrCreateValue(personId);

            foreach (SharedViewExtended sharedView in shared.Where(s => s.GridName == FullName && ids.Contains(s.id)))
            {
                if (!Views.Any(v => v.SharedViewId == sharedView.id))
                    Views.Add(new View(Views.Count, sharedView, this));
            }
        }

        /// <summary>
        /// Saves the persistent views in the person's profile and refreshes StateString from the
        /// views.
        /// </summary>
        public void SaveState(int personId)
        {
            ReindexViews();
            SaveProfileValue(personId, CreateProfileValue(StateXml(PersistentViews, PersistentViews.FirstOrDefault(v => v.ViewId == ActiveView?.ViewId))));
            StateString = CreateProfileValue(StateXml(Views, ActiveView));
        }

        private void ReindexViews()
        {
            int index = 0;
            foreach (View view in Views)
            {
                if (view.Unpinned && !view.ShowUnpinned)
                    view.Index = -1;
                else
                    view.Index = index++;
            }
        }

        private string StateXml(IEnumerable<View> views, View selected)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement state = doc.CreateElement("State");
            XmlElement gridCtrl = doc.CreateElement("GridCtrl");
            foreach (KeyValuePair<string, string> attribute in _gridCtrlAttributes)
                gridCtrl.Attributes.Append(CreateAttribute(doc, attribute.Key, attribute.Value));
            foreach (View view in views)
            {
                XmlElement element = view.SaveState(doc);
                if (view == selected)
                    element.Attributes.Append(CreateAttribute(doc, "Selected", "1"));
                gridCtrl.AppendChild(element);
            }
            state.AppendChild(gridCtrl);
            doc.AppendChild(state);
            return doc.OuterXml;
        }

        /// <summary>
        /// The state saved in the profile of the default-profile person of the grid's type (raw
        /// profile value), or null.
        /// </summary>
        public string LoadDefaultStateFromDefaultProfile()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<string>(
                    "SELECT StringValue FROM ProfileValue LEFT JOIN tPerson ON iPersonId = PersonId WHERE PersonBehaviorId = @profileType AND ValueName = @name AND [Backup] = 0",
                    new { profileType = (int)ProfileType, name = FullName }, scope.Transaction).FirstOrDefault();
            }
        }

        private string LoadProfileValue(int personId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<string>(
                    "SELECT StringValue FROM ProfileValue WHERE PersonId = @personId AND ValueName = @name AND [Backup] = 0",
                    new { personId, name = FullName }, scope.Transaction).FirstOrDefault();
            }
        }

        private void SaveProfileValue(int personId, string value)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int updated = scope.Connection.Execute(
                    "UPDATE ProfileValue SET StringValue = @value WHERE PersonId = @personId AND ValueName = @name AND [Backup] = 0",
                    new { personId, name = FullName, value }, scope.Transaction);
                if (updated == 0)
                {
                    scope.Connection.Execute(
                        "INSERT INTO ProfileValue (PersonId, ValueName, StringValue, IntValue, [Backup]) VALUES (@personId, @name, @value, NULL, 0)",
                        new { personId, name = FullName, value }, scope.Transaction);
                }
            }
        }

        /// <summary>
        /// A profile value as stored ("#cpp:" and the XML with '/' written "//" and '"' written
        /// "/q", then ';') from the XML of a state.
        /// </summary>
        public string CreateProfileValue(string xml)
        {
            return StateFormatPrefix + xml.Replace("/", "//").Replace("\"", "/q") + ";";
        }

        /// <summary>
        /// The XML of a state from a stored profile value; text that is not in the stored form is
        /// returned as it is, null as null.
        /// </summary>
        public static string GetStateString(string profileValue)
        {
            if (profileValue == null || !profileValue.StartsWith(StateFormatPrefix))
                return profileValue;

            string encoded = profileValue.Substring(StateFormatPrefix.Length);
            if (encoded.EndsWith(";"))
                encoded = encoded.Substring(0, encoded.Length - 1);

            StringBuilder xml = new StringBuilder(encoded.Length);
            for (int i = 0; i < encoded.Length; i++)
            {
                char c = encoded[i];
                if (c == '/' && i + 1 < encoded.Length)
                {
                    char next = encoded[i + 1];
                    if (next == 'q')
                    {
                        xml.Append('"');
                        i++;
                        continue;
                    }
                    if (next == '/')
                    {
                        xml.Append('/');
                        i++;
                        continue;
                    }
                }
                xml.Append(c);
            }
            return xml.ToString();
        }

        #endregion

        #region views

        public View GetViewById(Guid id)
        {
            return Views?.FirstOrDefault(v => v.ViewId == id);
        }

        /// <summary>
        /// Puts the view in place of the view with its id, or adds it.
        /// </summary>
        public void UpdateOrCreate(View view)
        {
            int index = Views.FindIndex(v => v.ViewId == view.ViewId);
            if (index == -1)
                Views.Add(view);
            else
                Views[index] = view;
        }

        #endregion

        #region xml helpers

        public static XmlAttribute CreateAttribute(XmlDocument doc, string name, string value)
        {
            XmlAttribute attribute = doc.CreateAttribute(name);
            attribute.Value = value ?? string.Empty;
            return attribute;
        }

        public static string GetStringAttribute(XmlNode node, string name, string defaultValue)
        {
            return node?.Attributes?[name]?.Value ?? defaultValue;
        }

        public static int GetIntAttribute(XmlNode node, string name, int defaultValue)
        {
            return int.TryParse(GetStringAttribute(node, name, null), out int value) ? value : defaultValue;
        }

        /// <summary>
        /// "1" and "true" are true, "0" and "false" false.
        /// </summary>
        public static bool GetBoolAttribute(XmlNode node, string name, bool defaultValue)
        {
            string value = GetStringAttribute(node, name, null);
            if (value == null)
                return defaultValue;
            if (int.TryParse(value, out int number))
                return number != 0;
            return bool.TryParse(value, out bool flag) ? flag : defaultValue;
        }

        #endregion
    }
}
