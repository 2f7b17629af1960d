/*
 * Lists the documents in which the current user's node is the source or the destination of a
 * transfer. The select response builds the SQL and binds the user's node id. The grid declares its
 * visible and data-only columns once, in the protected constructor. CustomViewParameters turns
 * each row into parameters for the cell templates, working out the link, the signing button and
 * the direction icon. The only callback handled is "select"; any other callback, or a null model,
 * yields null.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Web;
using System.Web.Mvc;
using System.Net.Http;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class MyDocumentsGrid : WebGrid
    {

        /// <summary>
        /// Profile name passed to the base grid by both public constructors.
        /// </summary>
        public const string PROFILE_NAME = "WebApp\\MyDocumentsGrid";

        public enum ColumnIds
        {
            Published = 0,
            Document,
            SignMethod,
            SignDate,
            SignedBy,
            AssignmentDirection,
            EntrustedAssetForUse,
            OtherEntrustedAsset
        }

        /// <summary>
        /// Select callback for this grid: the two-argument form serves InitialSelect, the model
        /// form serves paged or sorted callbacks.
        /// </summary>
        public class MyDocumentsSelectResponse : SelectCallbackResponse
        {
            public MyDocumentsSelectResponse(MyDocumentsGrid grid, ControllerContext ctx)
                : base(grid, ctx) { }

            public MyDocumentsSelectResponse(CallbackModel model, MyDocumentsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // Only undeleted rows with document kind 2 where the user is source or destination
                // are returned. AssignmentDirection comes back as an empty string; its cell
                // content is built later in CustomViewParameters. Each flag column is true when
                // the user's side of the transfer has value 1 or 3 (EntrustedAssetForUse) or 2 or
                // 3 (OtherEntrustedAsset). For example, a destination user with ReceiverFlags 3
                // gets both flags true.
                _query = @"select D.iDocumentId as Id,
                            wd.id as AMDocumentId,
                            IssuedDate as Published,
	                        D.sDocument as Document,
	                        TCT.Name as SignMethod,
	                        SignDate,
	                        P.sPerson as SignedBy,
                            TransferConfirmTypeId,
                            '' AssignmentDirection,
                            SummaryProtocol,
                            lintSrcNodeId,
                            lintDestNodeId,
                            case when ((lintDestNodeId = @userNodeId and (ReceiverFlags = 1 or ReceiverFlags = 3)) or (lintSrcNodeId = @userNodeId and (GiverFlags = 1 or GiverFlags = 3))) then cast(1 as bit) else cast(0 as bit) end EntrustedAssetForUse,
                            case when ((lintDestNodeId = @userNodeId and (ReceiverFlags = 2 or ReceiverFlags = 3)) or (lintSrcNodeId = @userNodeId and (GiverFlags = 2 or GiverFlags = 3))) then cast(1 as bit) else cast(0 as bit) end OtherEntrustedAsset
from wDocument wd
left join TransferConfirmType TCT on TransferConfirmTypeId = TCT.id
left join tPerson P on SignPersonId = P.iPersonId
join tDocument D on D.AMDocumentId = wd.id
where dteRemoved is null and lintDocumentKindId = 2 and (lintDestNodeId = @userNodeId or lintSrcNodeId = @userNodeId)";

                // The same @userNodeId value feeds every comparison in the query, so all rows are
                // tied to the signed-in user's node.
                _whereParameters.Add("userNodeId", PersonPrincipal.Current.LocalIdentity.UserNodeId, DbType.Int32);
            }
        }

        /// <summary>
        /// Only this constructor applies the default state; the dictionary overload below ignores
        /// its argument and loads no default state.
        /// </summary>
        public MyDocumentsGrid() : this(PROFILE_NAME)
        {
            LoadDefaultState();
        }

        public MyDocumentsGrid(Dictionary<string, string> additionalData)
            : this(PROFILE_NAME)
        {
        }

        /// <summary>
        /// Declares the columns at construction, so every instance has the full column set before
        /// any state or query is applied.
        /// </summary>
        protected MyDocumentsGrid(string name) : base(name)
        {
            ProfileType = WebGrid.GridProfileType.AM;
            ShowViews = false;
            DeclareColumns();
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.MyDocumentsGrid_DefaultState), null);
        }

        /// <summary>
        /// The six db columns are the visible ones. The data columns after them are not displayed,
        /// but they are carried in each row so CustomViewParameters can read Id, AMDocumentId,
        /// TransferConfirmTypeId, SummaryProtocol and both node ids.
        /// </summary>
        public override void DeclareColumns()
        {
            AddDbColumn(Localization.Published, ColumnIds.Published, SqlDbType.DateTime,
                @"~/Views/Shared/Grid/Cells/DateTimeCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight, false);
            AddDbColumn(Localization.Document, ColumnIds.Document, SqlDbType.NVarChar,
                @"~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable, false);
            AddDbColumn(Localization.SignMethod, ColumnIds.SignMethod, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn(Localization.SignedDate, ColumnIds.SignDate, SqlDbType.DateTime,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight, false);
            AddDbColumn(Localization.SignedBy, ColumnIds.SignedBy, SqlDbType.NVarChar,
                @"~/Views/Shared/Grid/Cells/SignDocumentCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable, false);
            AddDbColumn(Localization.AssignmentDirection, ColumnIds.AssignmentDirection, SqlDbType.NVarChar,
                @"~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);

            AddDataColumn("Id", false);
            AddDataColumn("AMDocumentId", true);
            AddDataColumn("TransferConfirmTypeId", false);
            AddDataColumn("SummaryProtocol", false);
            AddDataColumn("lintSrcNodeId", false);
            AddDataColumn("lintDestNodeId", false);

        }

        public override string DefaultSortExpression()
        {
            // nameof(Localization.Published) yields "Published", matching the query alias. Ties
            // are broken by TransferConfirmTypeId and then AMDocumentId, both descending.
            return $@"{nameof(Localization.Published)} DESC, TransferConfirmTypeId DESC, AMDocumentId DESC";
        }

        /// <summary>
        /// Runs the query synchronously, whereas GetSelCallRes below only builds the response and
        /// leaves execution to the caller.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var callbackRes = new MyDocumentsSelectResponse(this, ctx);
            callbackRes.Execute();
            return callbackRes;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            var callbackRes = new MyDocumentsSelectResponse(model, this, ctx);
            return callbackRes;
        }

        /// <summary>
        /// Only the "select" callback is executed, asynchronously; any other callback name falls
        /// through and returns null.
        /// </summary>
        public override async System.Threading.Tasks.Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            switch (model.callback)
            {
                case "select":
                    resp = new MyDocumentsSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                    break;
            }
            return resp;
        }

        /// <summary>
        /// Keys are matched by the nameof strings, which equal the column names ("Published",
        /// "Document", "SignedBy", "AssignmentDirection"). Any other column goes to the base
        /// implementation.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == nameof(Localization.Published))
            {
                return new Dictionary<string, object>()
                {
                    { "value", rowData[dbColumn] },
                    { "formatWithoutTime", null }
                };
            }
            // The link targets the Document controller's Get action with the tDocument id, not the
            // AM document id; for example, Id 42 gives "Get/42".
            if (dbColumn == nameof(Localization.Document))
            {
                UrlHelper url = new UrlHelper(ctx.RequestContext);
                string titleText = (string)rowData[nameof(Localization.Document)];
                int urlId = (int)rowData["Id"];
                return new Dictionary<string, object>()
                {
                    { "text", titleText },
                    { "url", url.DefaultAction(String.Format("Get/{0}", urlId), "Document") },
                    { "hiddenLink", false }
                };
            }
            if (dbColumn == nameof(Localization.SignedBy))
            {
                // The signing button shows only for transfer confirm type 2 when the user is the
                // destination. For example, a type 2 row with destination node 15 and user node 15
                // shows it, while a null destination becomes 0 and never matches.
                int dest = rowData["lintDestNodeId"] == null ? 0 : (int)rowData["lintDestNodeId"];
                return new Dictionary<string, object>()
                {
                    { "signedBy", (string)(rowData["SignedBy"]) },
                    { "documentId", (int)rowData["AMDocumentId"] },
                    { "showSigningButton", (int)rowData["TransferConfirmTypeId"] == 2 && dest == PersonPrincipal.Current.UserNodeId },
                    { "documentName", (string)rowData["Document"] }
                };
            }
            // These two columns get fixed values, true and false, whatever the row's flag values
            // are.
            if (dbColumn == nameof(ColumnIds.EntrustedAssetForUse))
            {
                return new Dictionary<string, object>()
                {
                    { "value", true }
                };
            }
            if (dbColumn == nameof(ColumnIds.OtherEntrustedAsset))
            {
                return new Dictionary<string, object>()
                {
                    { "value", false }
                };
            }
            // Checked in priority order: a summary protocol wins, then the user as destination
            // (Received2), then the user as source (Given). If none match, the icon list is empty
            // and no customText key is added. Each tuple holds an icon name, a CSS class and a
            // label.
            if (dbColumn == nameof(Localization.AssignmentDirection))
            {
                var result = new Dictionary<string, object>();
                var directions = new List<Tuple<string, string, string>>();
                if (Convert.ToBoolean(rowData["SummaryProtocol"]))
                {
                    directions.Add(new Tuple<string, string, string>(null, null, Localization.Summary));
                    result.Add("customText", Localization.Summary);
                }
                else if (Convert.ToInt32(rowData["lintDestNodeId"]) == PersonPrincipal.Current.UserNodeId)
                {
                    directions.Add(new Tuple<string, string, string>("LeaveUser", "fabric-icon__black", Localization.Received2));
                    result.Add("customText", Localization.Received2);
                }
                else if (Convert.ToInt32(rowData["lintSrcNodeId"]) == PersonPrincipal.Current.UserNodeId)
                {
                    directions.Add(new Tuple<string, string, string>("FollowUser", "fabric-icon__grey", Localization.Given));
                    result.Add("customText", Localization.Given);
                }
                result.Add("icons", directions);
                return result;
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

    }
}
