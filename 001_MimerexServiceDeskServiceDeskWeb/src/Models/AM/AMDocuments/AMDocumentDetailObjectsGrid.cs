using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    /// <summary>
    /// Grid of the objects linked to one asset-management document (NodeDocument); it shows the
    /// columns of the ticket objects grid.
    /// </summary>
    public class AMDocumentDetailObjectsGrid : TicketObjectsGrid
    {
        public new const string PROFILE_NAME = @"AM\DocumentObjectsGrid";

        private const string COLUMN_PREFIX = "K_";

        public int AMDocumentId { get; set; }

        public AMDocumentDetailObjectsGrid(int amDocumentId) : base(PROFILE_NAME)
        {
            AMDocumentId = amDocumentId;
            AllowHighlight = true;
            AllowClickToUrl = true;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Callback entry point; "amDocumentId" must hold the document's id.
        /// </summary>
        public AMDocumentDetailObjectsGrid(Dictionary<string, string> additionalData) : this(int.Parse(additionalData["amDocumentId"])) { }

        public override void LoadDefaultState()
        {
            string state = LoadDefaultStateFromDefaultProfile() ?? Localization.Asset_DocumentObjectsGrid_StateString;
            LoadState(GetStateString(state));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new AMDocumentObjectsSelectResponse(this, ctx);
            resp.Execute();
            // Later callbacks rebuild the grid from this id.
            resp.AdditionalParameters["amDocumentId"] = AMDocumentId.ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new AMDocumentObjectsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            if (model.callback == CallbackModel.Callbacks.SELECT)
            {
                resp = new AMDocumentObjectsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }

        public class AMDocumentObjectsSelectResponse : TicketObjectsSelectResponse
        {
            public AMDocumentObjectsSelectResponse(AMDocumentDetailObjectsGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public AMDocumentObjectsSelectResponse(CallbackModel model, AMDocumentDetailObjectsGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            /// <summary>
            /// The columns of the ticket objects' select, for the document's linked objects that are
            /// not unlinked.
            /// </summary>
            protected override void FormatQuery()
            {
                _query = @"select n.intNodeId id, n.intNodeId NodeId, cl.LocalizedText as Class, n.txtName as NodeName, n.txtPath as NodePath, n.lintIconId,
                        CASE 
	                        WHEN n.RequiredPropertyAlert = 1 AND n.IsActive = 1 THEN 
	                        (SELECT String FROM StringLoc WHERE StringId = 100 AND LocaleId = @localeId)
                        END as RequiredPropertyAlertText
                        " + (ActivationHelper.IsConfigurationManagementActivated
                            ? @",
						    vnh.NodeHealthStatusId HealthId,
						    nhsl.Description HealthTooltip"
                            : "") + @"
                        from NodeDocument nd
                        join tblNode n on n.intNodeId = nd.lintNodeId
                        join vClassLoc cl on cl.lintClassId = n.lintClassId and ClassLocaleId = @localeId
                        " + (ActivationHelper.IsConfigurationManagementActivated
                            ? @"
						    left join vNodeHealth vnh on vnh.NodeId = n.intNodeId
						    left join NodeHealthStatusLoc nhsl on nhsl.NodeHealthStatusId = vnh.NodeHealthStatusId and nhsl.LocaleId = @localeId"
                            : "") + @"
                        where nd.RemovedDate is null and nd.AMDocumentId = @amDocumentId";
                _whereParameters.Add("amDocumentId", ((AMDocumentDetailObjectsGrid)_grid).AMDocumentId, DbType.Int32);
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);

                AddNodePropertiesToQuery(COLUMN_PREFIX, false);
            }
        }
    }
}
