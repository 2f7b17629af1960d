/*
 * Advanced variant of the my-documents grid with its own profile name. It shows views and uses the
 * AM profile type, and loads its stored state as soon as it is built. Its displayed columns cover
 * publication, the document, signing, assignment direction and entrusted-asset flags. Hidden data
 * columns carry ids and node references. Selection goes through MyDocumentsAdvancedSelectResponse:
 * the initial select executes immediately, while callback selects only build the response.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class MyDocumentsAdvancedGrid : MyDocumentsGrid
    {
        /// <summary>
        /// Hides the base constant. This name reaches the base constructor, so the grid runs under
        /// its own profile rather than the plain grid's.
        /// </summary>
        public new const string PROFILE_NAME = "WebApp\\MyDocumentsAdvancedGrid";

        public MyDocumentsAdvancedGrid()
            : this(PROFILE_NAME)
        {
        }

        /// <summary>
        /// additionalData is ignored; this behaves exactly like the parameterless constructor.
        /// </summary>
        public MyDocumentsAdvancedGrid(Dictionary<string, string> additionalData)
            : this(PROFILE_NAME)
        {
        }

        /// <summary>
        /// Protected so subclasses can supply another profile name. LoadState is called last, after
        /// ShowViews and ProfileType are set.
        /// </summary>
        protected MyDocumentsAdvancedGrid(string name) : base(name)
        {
            ShowViews = true;
            ProfileType = WebGrid.GridProfileType.AM;
            LoadState();
        }

        /// <summary>
        /// Resets to the layout stored in the localized default-state resource, parsed by
        /// WebGrid.GetStateString.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(WebGrid.GetStateString(Localization.MyDocumentsAdvancedGrid_DefaultState));
        }

        /// <summary>
        /// Each display column gets a localized header, an SQL type, an optional cell view and
        /// layout flags. Published carries only the right-align flag, not the sortable flag, yet it
        /// leads the default sort.
        /// </summary>
        public override void DeclareColumns()
        {
            AddDbColumn(Localization.Published, ColumnIds.Published, type: SqlDbType.DateTime, viewName: "~/Views/Shared/Grid/Cells/DateTimeCell.cshtml", flags: Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Document, ColumnIds.Document, type: SqlDbType.NVarChar, viewName: "~/Views/Shared/Grid/Cells/LinkCell.cshtml", flags: Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn(Localization.SignMethod, ColumnIds.SignMethod, type: SqlDbType.NVarChar, flags: Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.SignedDate, ColumnIds.SignDate, type: SqlDbType.DateTime, flags: Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.SignedBy, ColumnIds.SignedBy, type: SqlDbType.NVarChar, viewName: "~/Views/Shared/Grid/Cells/SignDocumentCell.cshtml", flags: Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfSortable);
            AddDbColumn(Localization.AssignmentDirection, ColumnIds.AssignmentDirection, type: SqlDbType.NVarChar, viewName: "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", flags: Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.EntrustedAssetForUse, ColumnIds.EntrustedAssetForUse, type: SqlDbType.Bit, flags: Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.OtherEntrustedAsset, ColumnIds.OtherEntrustedAsset, type: SqlDbType.Bit, flags: Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // These are data columns rather than display columns. AMDocumentId is the only one
            // added without isKey: false, so it takes the parameter's default.
            AddDataColumn("Id", isKey: false);
            AddDataColumn("AMDocumentId");
            AddDataColumn("TransferConfirmTypeId", isKey: false);
            AddDataColumn("SummaryProtocol", isKey: false);
            AddDataColumn("lintSrcNodeId", isKey: false);
            AddDataColumn("lintDestNodeId", isKey: false);
        }

        /// <summary>
        /// Newest publication first. Ties are broken by TransferConfirmTypeId and then
        /// AMDocumentId, both descending.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "Published DESC, TransferConfirmTypeId DESC, AMDocumentId DESC";
        }

        /// <summary>
        /// Builds the response and executes it before returning, so the first load comes back with
        /// data.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new MyDocumentsAdvancedSelectResponse(this, ctx);
            response.Execute();
            return response;
        }

        /// <summary>
        /// Only builds the response from the callback model; executing it is left to the caller.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new MyDocumentsAdvancedSelectResponse(model, this, ctx);
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Adds no behaviour; both constructors forward to MyDocumentsSelectResponse.
        /// </summary>
        public class MyDocumentsAdvancedSelectResponse : MyDocumentsSelectResponse
        {
            public MyDocumentsAdvancedSelectResponse(MyDocumentsAdvancedGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public MyDocumentsAdvancedSelectResponse(CallbackModel model, MyDocumentsAdvancedGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }
        }
    }
}
