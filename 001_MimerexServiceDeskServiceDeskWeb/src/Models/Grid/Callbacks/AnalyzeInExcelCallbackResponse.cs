using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    /// <summary>
    /// Represents the response which contains the entities to be exported to Excel.
    /// </summary>
    public class AnalyzeInExcelCallbackResponse : CallbackResponse
    {
        private ControllerContext _ctx;

        /// <summary>
        /// Creates a new instance of <see cref="AnalyzeInExcelCallbackResponse"/>.
        /// </summary>
        /// <param name="model">The callback model.</param>
        /// <param name="grid">The requested grid.</param>
        /// <param name="ctx">The controller context. Used to store the callback model to the current http-session.</param>
        public AnalyzeInExcelCallbackResponse(CallbackModel model, WebGrid grid, ControllerContext ctx) : base(model, grid)
        {
            _ctx = ctx;
        }

        public override async Task ExecuteAsync()
        {
            await TaskWithHttpContext.Run(Execute);
        }

        public override void Execute()
        {
            // A fresh GUID per request keys the stored callback model, so concurrent exports from
            // one session do not overwrite each other.
            SessionId = Guid.NewGuid().ToString();
            // The whole callback model is kept in session under that key; the client gets only
            // SessionId and must pass it back to fetch the export.
            _ctx.HttpContext.Session[SessionId] = _model;
        }
        
        public override string GetJson()
        {
            return Serializer.Serialize(new
            {
                StateString,
                SessionId,
                ViewNewNotSaved,
                AdditionalParameters,
                Callback
            });
        }
    }
}
