/*
 * Provides the grid of print report templates together with the person who last changed each one,
 * on the shared WebGrid infrastructure. The profile name and profile type come from the caller:
 * PrintReportTemplatesModel uses the web profile with type SD, and PrintReportTemplatesSelectModel
 * uses a console dialog state name with type AM. The constructor sets the type, declares the
 * columns and loads the saved state. The select response joins each template to tPerson.
 * CustomViewParameters turns the person values of each row into data for the portrait cell. Only
 * "select" callbacks are handled.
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
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

    [AccessAuthorize(Roles = "Administrator,AssetAdministrator,SettingsManager")]
    public class PrintReportTemplatesGrid : WebGrid
    {
        #region Column Ids

        /// <summary>
        /// CheckBoxSelect comes last in the enum but is added first in DeclareColumns; the other
        /// names match aliases returned by FormatQuery.
        /// </summary>
        public enum ColumnIds
        {
            Name,
            Description,
            LastModified,
            LastModifiedByPerson,

            CheckBoxSelect
        }
        #endregion Column Ids

        public class PrintReportTemplatesSelectResponse : SelectCallbackResponse
        {
            public PrintReportTemplatesSelectResponse(PrintReportTemplatesGrid grid, ControllerContext ctx) : base(grid, ctx)
            {}

            public PrintReportTemplatesSelectResponse(CallbackModel model, PrintReportTemplatesGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {}

            protected override void FormatQuery()
            {
                // The inner join on tPerson drops any template whose LastModifiedByPersonId has no
                // matching person row. The id and portrait hash aliases feed the data columns
                // declared below.
                _query = @"
                    SELECT 
                        PRT.id, 
                        PRT.Name, 
                        PRT.Description, 
                        PRT.LastModified, 
                        P.sPerson AS LastModifiedByPerson,
                        P.iPersonId LastModifiedByPersonId,
                        P.PersonPortraitHash LastModifiedByPersonPortraitHash
                    FROM PrintReportTemplate PRT
                    JOIN tPerson P ON P.iPersonId = PRT.LastModifiedByPersonId";
            }
        }

        /// <summary>
        /// ProfileType is set before LoadState, and the columns are declared first, so both are in
        /// place when the saved state is read.
        /// </summary>
        public PrintReportTemplatesGrid(string profileName, GridProfileType profileType) : base(profileName)
        {
            ProfileType = profileType;
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The dictionary is ignored; the grid always opens with the web profile and type SD, as
        /// PrintReportTemplatesModel does.
        /// </summary>
        public PrintReportTemplatesGrid(Dictionary<string, string> a) : this("WebApp\\PrintReportTemplatesGrid", GridProfileType.SD)
        {}
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_PrintReportTemplates_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new PrintReportTemplatesSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PrintReportTemplatesSelectResponse(model, this, ctx);
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);

            // The ChangedBy cell gets its portrait data from three row values, so all three must
            // stay selected by the query and declared as data columns.
            if (dbColumn == "LastModifiedByPerson")
            {
                return PortraitModel.GetPortraitCellData(rowData["LastModifiedByPersonId"], rowData["LastModifiedByPerson"], rowData["LastModifiedByPersonPortraitHash"], false);
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model, or any callback other than "select", yields null.
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new PrintReportTemplatesSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
                return resp;
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.CheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter |
                                                                   ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter |
                                                                   ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn<ColumnIds>(Localization.Name, ColumnIds.Name, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn<ColumnIds>(Localization.Description, ColumnIds.Description, System.Data.SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn<ColumnIds>(Localization.ChangedDate, ColumnIds.LastModified, System.Data.SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            // The ChangedBy column is drawn by the PortraitCell view with the parameters from
            // CustomViewParameters.
            AddDbColumn<ColumnIds>(Localization.ChangedBy, ColumnIds.LastModifiedByPerson, System.Data.SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);

            // CustomViewParameters reads LastModifiedByPersonId and
            // LastModifiedByPersonPortraitHash from rowData, so both are declared here alongside
            // id.
            AddDataColumn("id", true);
            AddDataColumn("LastModifiedByPersonId", false);
            AddDataColumn("LastModifiedByPersonPortraitHash", false);
        }

        public override string DefaultSortExpression()
        {
            // Rows are sorted by template name in ascending order when no saved sort applies.
            return "Name ASC";
        }
    }

    /// <summary>
    /// Used for the template selection dialog, so it loads the console dialog state name with
    /// profile type AM, separate from the web grid's state.
    /// </summary>
    public class PrintReportTemplatesSelectModel
    {
        public PrintReportTemplatesGrid Grid { get; set; }

        public PrintReportTemplatesSelectModel()
        {
            Grid = new PrintReportTemplatesGrid("Console\\CPrintReportTemplatesDlg.State", WebGrid.GridProfileType.AM);
        }
    }

    /// <summary>
    /// Uses the same profile name and type as the dictionary constructor, so both open the grid
    /// with the same saved state.
    /// </summary>
    public class PrintReportTemplatesModel
    {
        public PrintReportTemplatesGrid Grid { get; set; }

        public PrintReportTemplatesModel()
        {
            Grid = new PrintReportTemplatesGrid("WebApp\\PrintReportTemplatesGrid", WebGrid.GridProfileType.SD);
        }
    }
}
