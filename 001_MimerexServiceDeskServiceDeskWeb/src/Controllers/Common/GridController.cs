/*
 * Handles grid AJAX requests. Each action turns the posted CallbackModel into a WebGrid through
 * GetGrid, which builds the grid by name for the current person and rejects a missing, empty or
 * unknown name. The grid then handles the callback, and its response is written back as JSON. The
 * async actions also add performance headers to the HTTP response. The Excel download reuses a
 * CallbackModel stored in session, reruns it as a full select and returns the result as an .xlsx
 * file.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    /// <summary>
    /// A read-only session is not held behind the exclusive session lock, so grid requests from one
    /// user can run in parallel; session values can be read here but changes are not saved.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class GridController : Infrastructure.Controller
    {
        #region constructors

        public GridController() : base("", AppIds.SD)
        {
        }

        #endregion

        #region actions

        [HttpPost]
        public ActionResult Callback(CallbackModel model)
        {
            CallbackResponse response = GetGrid(model).HandleCallback(model, ControllerContext);

            return Content(response.GetJson(), "application/json");
        }

        /// <summary>
        /// The timeout is 5 × 60000 ms, which gives the action a five-minute limit.
        /// </summary>
        [HttpPost]
        [AsyncTimeout(5 * 60000)]
        public async Task<ActionResult> CallbackAsync(CallbackModel model, CancellationToken cancellationToken)
        {
            CallbackResponse response = await GetGrid(model, cancellationToken).HandleCallbackAsync(model, ControllerContext);

            PerformanceHelper.AddPerformanceHeaders(Response, response.GetAppOperation().Type, response.GetAppOperationData().ToList(), this);

            return Content(response.GetJson(), "application/json");
        }

        [HttpPost]
        public ActionResult GetViewCols(CallbackModel model, CancellationToken cancellationToken)
        {
            var view = GetGrid(model, cancellationToken).Views.Where(v => v.ViewId == model.viewId).FirstOrDefault();
            return Content(Newtonsoft.Json.JsonConvert.SerializeObject(view), "application/json");
        }

        [HttpPost]
        [AsyncTimeout(5 * 60000)]
        public async Task<ActionResult> CallbackForUnreadTicketsCountAsync(CallbackModel model, CancellationToken cancellationToken)
        {
            CallbackResponse response = await GetGrid(model, cancellationToken).HandleCallbackAsync(model, ControllerContext);
            // Performance headers are skipped only for the unread-count callback; the comparison
            // is ordinal and case-sensitive.
            if (!string.Equals(model.callback, "unreadTicketsCount"))
            {
                PerformanceHelper.AddPerformanceHeaders(Response, response.GetAppOperation().Type, response.GetAppOperationData().ToList(), this);
            }

            return Content(response?.GetJson(), "application/json");
        }

        public async Task<FileResult> DownloadExcelReport(string id, CancellationToken cancellationToken)
        {
            // A missing or expired session entry gives null, which GetGrid rejects with a 400.
            var model = Session[id] as CallbackModel;
            WebGrid grid = GetGrid(model, cancellationToken);
            
            // These settings must be made before HandleCallbackAsync so that the select runs with
            // them; its response is discarded, and the export is built from the grid afterwards.
            model.callback = "select";
            grid.QueryAll = true;
            grid.GetDataOnly = true;
            await grid.HandleCallbackAsync(model, ControllerContext);

            var stream = grid.AnalyzeInExcel(model);

            string excelName = string.IsNullOrEmpty(model.viewName) ? "MIMEREX.xlsx" : "MIMEREX - " + model.viewName + ".xlsx";
            // For example, a viewName of "A/B" gives "MIMEREX - A_B.xlsx".
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                excelName = excelName.Replace(c, '_');
            }

            return File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", excelName);
        }

        #endregion

        #region private members

        private WebGrid GetGrid(CallbackModel model, CancellationToken cancellationToken = default)
        {
            if (model == null || string.IsNullOrEmpty(model.name))
            {
                throw new CustomHttpException(HttpStatusCode.BadRequest);
            }

            var grid = GridFactory.Create(model.name, PersonPrincipal.CurrentPersonId, model.additionalData);
            if (grid == null)
            {
                throw new CustomHttpException(HttpStatusCode.InternalServerError, "Grid " + model.name + " doesn't exist");
            }

            // Callback passes no token, so that grid keeps whatever token it already had;
            // otherwise the grid is cancelled when either the request token or the
            // client-disconnect token fires.
            if (cancellationToken != default)
            {
                var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);
                grid.currentCancellationToken = linkedTokenSource.Token;
            }

            return grid;
        }

        #endregion
    }
}
