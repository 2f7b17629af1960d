/*
 * Shows the administrator grid of custom columns held in tColumn. The constructor declares the
 * columns and then loads the saved or default grid state. Every select, whether initial or from a
 * callback, goes through the nested CustomItemsSelectResponse. Its query leaves out a few system
 * tables and removed rows. CustomViewParameters turns the stored length into display text, where a
 * negative length is shown as "max".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web.Mvc;
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager")]
    public class CustomItemsGrid : WebGrid
    {
        /// <summary>
        /// The base class uses this name as the key of the saved grid profile. Changing it orphans
        /// any state already saved under the old key.
        /// </summary>
        public const string PROFILE_NAME = @"WebApp\CustomItemsGrid";

        public CustomItemsGrid() : base(PROFILE_NAME)
        {
            base.AllowHighlight = true;
            base.AllowClickToUrl = true;

            // Columns are declared before LoadState runs, so the state is applied to the full
            // column set.
            DeclareColumns();
            LoadState();
        }

        public CustomItemsGrid(Dictionary<string, string> additionalData): this()
        {
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }
        public override void LoadDefaultState()
        {
            // The default layout and sorting come from a localized state string, not from code.
            LoadState(GetStateString(Localization.Admin_CustomItems_StateString), null);
        }

        /// <summary>
        /// The initial select runs synchronously. Callbacks later go through HandleCallbackAsync.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new CustomItemsSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
           return new CustomItemsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled. A null model or any other callback name returns
        /// null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new CustomItemsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// hodnota pro Length v zadavacim tvaru
        /// pro zapornou hodnotu "max"
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper url = new UrlHelper(ctx.RequestContext);

            if (dbColumn == "Length")
            {
                string value = "";
                // The cell value is unboxed as int, so the query must return Length as an integer.
                // For example, 50 gives "50", -1 gives "max", and a database null gives an empty
                // string.
                if (rowData["Length"] != null) value =  ((int)rowData["Length"]  >= 0) ? rowData["Length"].ToString() : "max";
                return new Dictionary<string, object> { { "value", value } };
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// The member names must match the column names or aliases in the select query. For
        /// example, MaxLength is aliased to Length there.
        /// </summary>
        public enum ColumnIds
        {
            CheckBoxSelect,
            sTitle,
            Type,
            Length,
            Multiline,
            bUseColumnValue,
            Localize,
            nOrder,
            sColumn,
            sTable
        }

        public override void DeclareColumns()
        {
            // The selection checkbox column cannot be filtered and is always present.
            AddCheckboxColumn(ColumnIds.CheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter
                                                               | EGridListHeaderDataFlag.gccfAlignCenter
                                                               | EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn(Localization.CustomItem, ColumnIds.sTitle, SqlDbType.NVarChar, null,
                EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.Type, ColumnIds.Type, SqlDbType.NVarChar, null,
                EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.Length, ColumnIds.Length, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml",
                EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.MultilineText, ColumnIds.Multiline, SqlDbType.Bit, null,
                EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.UseColumnValues, ColumnIds.bUseColumnValue, SqlDbType.Bit, null,
                EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.AllowTranslationOfColumnValues, ColumnIds.Localize, SqlDbType.Bit, null,
                EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.Order2, ColumnIds.nOrder, SqlDbType.Int, null,
                EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.Column, ColumnIds.sColumn, SqlDbType.NVarChar, null,
                EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
                AddDbColumn(Localization.Table, ColumnIds.sTable, SqlDbType.NVarChar, null,
             EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);

            // Sends each row's iColumnId with the displayed cells, so commands can identify the
            // selected custom item.
            AddDataColumn("iColumnId", true);
            // The page's commands (Edit's value list) read whether the selected item uses column values.
            AddDataColumn("bUseColumnValue");

        }
        public override string DefaultSortExpression()
        {
            // The grid sorts by title when no other sort is set.
            return "sTitle ASC";
        }

        #region Nested
        public class CustomItemsSelectResponse : SelectCallbackResponse
        {
            public CustomItemsSelectResponse(CustomItemsGrid grid, ControllerContext ctx) : base(grid, ctx)
            { }
            public CustomItemsSelectResponse(CallbackModel model, CustomItemsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            { }

            protected override void FormatQuery()
            {
                // Leaves out columns of tHdTicket, tblLicHist and tblLicHistItem, and soft-deleted
                // rows, where Removed is set. MaxLength is aliased to Length so that
                // ColumnIds.Length and CustomViewParameters find it.
                _query = @"
SELECT iColumnId, sTable, sColumn, sTitle, Multiline, Type, MaxLength as Length,
	bUseColumnValue, nOrder, Localize
FROM tColumn
WHERE (sTable NOT IN ('tHdTicket', 'tblLicHist', 'tblLicHistItem')) AND (Removed IS NULL)
                ";
            }
        }
        #endregion Nested
    }
}
