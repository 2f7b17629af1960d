/*
 * Declares the admin grid that lists every document folder with its name and three bit flags:
 * Objects, SwLicenses and Stocktakings. The constructor declares the columns and then loads the
 * saved state. The first load and "select" callbacks both use DocumentFoldersSelectResponse, whose
 * fixed query reads the whole DocumentFolder table.
 */
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using System.Data;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DocumentFolders
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager")]
    public class DocumentFoldersGrid : WebGrid
    {
        public const string PROFILE_NAME = @"WebApp\DocumentFoldersGrid";

        /// <summary>
        /// Besides the checkbox, these names match the column names selected in FormatQuery, so
        /// renaming either side breaks the mapping.
        /// </summary>
        public enum ColumnIds
        {
            CheckBoxSelect,
            Name,
            Objects,
            SwLicenses,
            Stocktakings,
        }

        /// <summary>
        /// Columns are declared before LoadState so the state is applied to a grid whose columns
        /// already exist.
        /// </summary>
        public DocumentFoldersGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// additionalData is ignored; the folder list takes no parameters.
        /// </summary>
        public DocumentFoldersGrid(Dictionary<string, string> additionalData) : this() { }

        public override void DeclareColumns()
        {
            // Checkbox select
            AddCheckboxColumn(
                ColumnIds.CheckBoxSelect,
                ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter
                | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);


            AddDbColumn(Localization.DocumentFolders, ColumnIds.Name, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Objects, SwLicenses and Stocktakings are declared as Bit columns, matching the flag
            // columns read from DocumentFolder.
            AddDbColumn(Localization.Objects, ColumnIds.Objects, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SoftwareLicenses, ColumnIds.SwLicenses, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Stocktakings, ColumnIds.Stocktakings, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDataColumn("id", true);
        }

        /// <summary>
        /// Written as a literal "[Name]", so it must match ColumnIds.Name and the Name column in
        /// the query.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return @"[Name] ASC";
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Only the "select" callback is handled; any other callback name, like a null model,
        /// yields null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new DocumentFoldersSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }


            return resp;
        }

        /// <summary>
        /// The first load runs the query at once with Execute, whereas GetSelCallRes returns a
        /// response that has not been executed.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var res = new DocumentFoldersSelectResponse(this, ctx);
            res.Execute();
            return res;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new DocumentFoldersSelectResponse(model, this, ctx);
        }


        public class DocumentFoldersSelectResponse : SelectCallbackResponse
        {
            public DocumentFoldersSelectResponse(DocumentFoldersGrid grid, ControllerContext ctx) : base(grid, ctx)
            {

            }

            public DocumentFoldersSelectResponse(CallbackModel model, DocumentFoldersGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {

            }

            protected override void FormatQuery()
            {
                // There is no WHERE clause, so every folder is listed; sorting comes from the grid
                // state or from DefaultSortExpression.
                _query = "Select id, Name, Objects, SwLicenses, Stocktakings FROM DocumentFolder";
            }
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.DocumentFolders_StateString));
        }


    }
}
