/*
 * Provides the administrator grid of periodic alerts on top of the shared WebGrid infrastructure.
 * The constructor declares the columns and then loads the saved state stored under PROFILE_NAME.
 * The nested select response supplies SQL that joins each alert to its period name and computes a
 * localized State text. The initial select and each "select" callback run that response. Per-row
 * hooks mark disabled alerts with a CSS class and build the icon list for the State cell from
 * IsEnabled and ErrorMessage. PeriodicAlertsModel only wraps a new grid for the view.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Mvc;

    using Dapper;

    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

    [AccessAuthorize(Roles = "Administrator")]
    public class PeriodicAlertsGrid : WebGrid
    {
        #region Column Ids

        /// <summary>
        /// Apart from CheckBoxSelect, each name matches a column or alias returned by FormatQuery,
        /// so renaming one means changing the SQL as well.
        /// </summary>
        public enum ColumnIds
        {
            CheckBoxSelect,
            State,
            Name,
            Description,
            PeriodName,
            StartDate,
            LastSent
        }

        #endregion

        /// <summary>
        /// Key under which the grid's saved layout and filter state is stored and loaded.
        /// </summary>
        public const string PROFILE_NAME = "WebApp\\PeriodicAlertsGrid";

        /// <summary>
        /// DeclareColumns runs before LoadState, so the columns exist by the time the saved state
        /// is read.
        /// </summary>
        public PeriodicAlertsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The dictionary is ignored; this constructor behaves exactly like the parameterless one.
        /// </summary>
        public PeriodicAlertsGrid(Dictionary<string, string> additionalData) : this()
        { }

        public class PeriodicAlertsSelectResponse : SelectCallbackResponse
        {
            public PeriodicAlertsSelectResponse(PeriodicAlertsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {}

            public PeriodicAlertsSelectResponse(CallbackModel model, PeriodicAlertsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {}
     
            /// <summary>
            /// In the State CASE, a non-null ErrorMessage wins over the enabled flag: IsEnabled 1
            /// with no message gives Enabled, IsEnabled 0 with no message gives Disabled, and any
            /// row with a message gives Error. The localized words are spliced into the SQL as
            /// string literals.
            /// </summary>
            protected override void FormatQuery()
            {
                _query = @"
SELECT PA.id, PA.IsEnabled, PA.IsEnabled AS Allowed, PA.Name, PA.Description, PAP.Name AS PeriodName, PA.StartDate, PA.LastSent, PA.ErrorMessage
    , case when PA.IsEnabled = 1 and PA.ErrorMessage is null then '" + Localization.Enabled + @"'
		when PA.IsEnabled = 0 and PA.ErrorMessage is null then '" + Localization.Disabled + @"'
		else '" + Localization.Error + @"'
	end as [State]
FROM PeriodicAlert PA
JOIN PeriodicAlertPeriod PAP ON PA.PeriodicAlertPeriodId = PAP.id";
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId());
            }
        }
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The default layout comes from a state string kept in the localization resources, so it
        /// can differ by language.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_PeriodicAlerts_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new PeriodicAlertsSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PeriodicAlertsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled; a null model or any other callback name returns
        /// null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new PeriodicAlertsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
                return resp;
            }

            return resp;
        }

        /// <summary>
        /// Disabled alerts get the grid-ticket-closed class, with a trailing space left for more
        /// classes; enabled alerts get an empty string. The cast needs IsEnabled to be declared as
        /// a data column.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            string classes = "";
            if (!(bool)rowData["IsEnabled"])
                classes += "grid-ticket-closed ";
            return classes;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {

            var url         = new UrlHelper(ctx.RequestContext);

            // The State cell shows at most one icon, and an error takes precedence: a row with a
            // message gets a red Warning icon with the message as its text, a disabled row gets a
            // red StatusCircleBlock icon, and an enabled row without error gets none. An empty
            // ErrorMessage counts as no error here, although the SQL CASE only tests for null.
            if (dbColumn == "State")
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();

                bool IsAllowed = (bool)rowData["IsEnabled"];
                bool isError = !string.IsNullOrEmpty(((string)rowData["ErrorMessage"]));
                if (isError)
                {
                    icons.Add(new Tuple<string, string, string>("Warning", "fabric-icon__red", (string)rowData["ErrorMessage"]));
                }
                else if (!IsAllowed)
                {
                    icons.Add(new Tuple<string, string, string>("StatusCircleBlock", "fabric-icon__red", Localization.Disabled));
                }

                // The text is shown for disabled or failed alerts only; for an enabled alert
                // without error, showText is false and icons is empty.
                parameters.Add("showText", !IsAllowed | isError);
                parameters.Add("icons", icons);

                return parameters;
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.CheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter |
                                                                   ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter |
                                                                   ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // The State column is drawn by the FabricIconStringCell view, which receives the
            // parameters built in CustomViewParameters.
            AddDbColumn<ColumnIds>(Localization.State, ColumnIds.State, System.Data.SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn<ColumnIds>(Localization.Name, ColumnIds.Name, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn<ColumnIds>(Localization.Description, ColumnIds.Description, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn<ColumnIds>(Localization.SendingPeriod, ColumnIds.PeriodName, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn<ColumnIds>(Localization.Start, ColumnIds.StartDate, System.Data.SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn<ColumnIds>(Localization.LastSentDate, ColumnIds.LastSent, System.Data.SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);

            // RowClass and CustomViewParameters read IsEnabled and ErrorMessage from rowData, so
            // both are declared here as data columns alongside id.
            AddDataColumn("id", true);
            AddDataColumn("IsEnabled", false);
            AddDataColumn("ErrorMessage", false);
        }

        public override string DefaultSortExpression()
        {
            // Rows are sorted by alert name in ascending order when no saved sort applies.
            return "Name ASC";
        }
    }

    /// <summary>
    /// Gives the view a grid that has already loaded its state through the PeriodicAlertsGrid
    /// constructor.
    /// </summary>
    public class PeriodicAlertsModel
    {
        public PeriodicAlertsGrid  Grid { get; set; }

        public PeriodicAlertsModel()
        {
            Grid  = new PeriodicAlertsGrid();
        }
    }
}
