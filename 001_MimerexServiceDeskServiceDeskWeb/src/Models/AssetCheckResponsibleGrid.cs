/*
 * Provides the asset-check grid for a responsible person, built on AssetCheckGrid but stored under
 * its own profile name. Construction turns views on and loads saved state. LoadDefaultState reads
 * a stored layout string from the ProfileValue table and falls back to a localized default when
 * none is found. Select requests go through a nested response type that only forwards to
 * AssetCheckSelectResponse, so query behaviour comes from the base. DeclareColumns sets the
 * visible columns with their cell templates and flags, plus extra data columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Dapper;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AssetCheckResponsibleGrid : AssetCheckGrid
    {
        /// <summary>
        /// The new modifier hides the base constant, so code in the base class that names
        /// PROFILE_NAME still sees its own value; this value reaches the base only through the
        /// constructor argument and the layout query.
        /// </summary>
        public new const String PROFILE_NAME = "Asset\\AssetCheckResponsibleListCtrl";

        public AssetCheckResponsibleGrid()
            : base(PROFILE_NAME)
        {
            ShowViews = true;
            // ShowViews is assigned before LoadState runs.
            LoadState();
        }

        public AssetCheckResponsibleGrid(Dictionary<string, string> additionalData)
            : this() 
        { }

        public override void LoadDefaultState()
        {
            string stateString = null;
            // The scope is disposed when the using block ends, and the query runs inside its
            // transaction.
            using (ScopeInfo si = ConnectionScope.Get())
            {
                // The verbatim string keeps the backslashes literal, so the value name becomes
                // 'Software\ALC\Service Desk\Layout\Asset\AssetCheckResponsibleListCtrl'; only
                // rows with Backup = 0 match.
                string sql = string.Format(@"SELECT StringValue FROM ProfileValue 
                    LEFT JOIN tPerson ON iPersonId = PersonId
                    WHERE PersonBehaviorId = 5 and ValueName = 'Software\ALC\Service Desk\Layout\{0}' AND [Backup] = 0", PROFILE_NAME);

                // FirstOrDefault yields null when no row matches, and only the first row is used
                // when several match.
                stateString = si.Connection.Query<string>(sql, transaction: si.Transaction).FirstOrDefault();
            }

            // Both a missing row and an empty stored value fall back to the localized default
            // layout.
            if (String.IsNullOrEmpty(stateString))
                stateString = Localization.Asset_AssetCheckResponsible_StateString;

            // The raw string is first converted by GetStateString before being applied.
            LoadState(GetStateString(stateString), null);
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // The first load builds the response and runs Execute on it before returning.
            AssetCheckResponsibleSelectResponse resp = new AssetCheckResponsibleSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // Unlike InitialSelect, Execute is not called here, so the returned response has not
            // run yet.
            return new AssetCheckResponsibleSelectResponse(model, this, ctx);
        }

        public override void DeclareColumns()
        {
            this.AddDbColumn(Localization.Found, ColumnIds.Found, SqlDbType.Bit, "~/Views/Shared/Grid/Cells/DoubleCheckboxCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.Note2, ColumnIds.Note, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/NoteCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter);
            this.AddDbColumn(Localization.AssetName, ColumnIds.Name, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.Kind, ColumnIds.ClassName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.AssetNumber, ColumnIds.AssetNumber, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.SerialNumber, ColumnIds.SerialNumber, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.EvidentaryNumber, ColumnIds.EvidentaryNumber, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.State, ColumnIds.StatusText, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.EntrustedForUse, ColumnIds.Entrusted, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn(Localization.NodePath2, ColumnIds.Path, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            this.AddDataColumn("Id", true);
            this.AddDataColumn("NoteForAdmin", false);
            this.AddDataColumn("dRead_Date", false);
            this.AddDataColumn("txtRead_State", false);
            this.AddDataColumn("lintIconId", false);
            this.AddNodesProperties(COLUMN_PREFIX);            
        }

        public override string DefaultSortExpression()
        {
            // Only Name carries an explicit ASC; ClassName sorts ascending by the SQL default, so
            // rows group by kind and then by name.
            return "ClassName, Name ASC";
        }

        /// <summary>
        /// Adds no members of its own; both constructors pass straight to AssetCheckSelectResponse.
        /// </summary>
        public class AssetCheckResponsibleSelectResponse : AssetCheckSelectResponse
        {
            public AssetCheckResponsibleSelectResponse(AssetCheckResponsibleGrid grid, System.Web.Mvc.ControllerContext ctx)
                : base(grid, ctx)
            { }

            public AssetCheckResponsibleSelectResponse(CallbackModel model, AssetCheckResponsibleGrid grid, System.Web.Mvc.ControllerContext ctx)
                : base(model, grid, ctx)
            { }
        }
    }
}
