/*
 * Runs the posted view command and then renders the share-view partial for the resulting view,
 * returning the HTML with the grid state. Execute calls UpdateRequestedView first so RequestedView
 * is set before rendering, and RenderView writes the Grid/_ShareViewForm partial with that view as
 * its model into a string.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    /// <summary>
    /// Represents the response which contains the rendered share-view-form.
    /// </summary>
    public class GridShareViewCallbackResponse : CallbackResponse
    {
        /// <summary>
        /// Used only to find and render the partial; when null, Render stays null.
        /// </summary>
        private ControllerContext _ctx;

        /// <summary>
        /// The rendered share-view-form.
        /// </summary>
        public string Render { get; private set; }

        /// <summary>
        /// Creates a new instance of <see cref="GridShareViewCallbackResponse"/>.
        /// </summary>
        /// <param name="model">The callback model.</param>
        /// <param name="grid">The requested grid.</param>
        /// <param name="ctx">The controller context. Used to render the form.</param>
        public GridShareViewCallbackResponse(CallbackModel model, WebGrid grid, ControllerContext ctx) : base(model, grid)
        {
            _ctx = ctx;
        }

        public async override Task ExecuteAsync()
        {
            await TaskWithHttpContext.Run(Execute);
        }

        public override void Execute()
        {
            // Must come before rendering, because it chooses or builds RequestedView and applies
            // commands such as updateShare.
            UpdateRequestedView();

            Render = RenderView();
        }

        /// <summary>
        /// Renders the share-view-form.
        /// </summary>
        private string RenderView()
        {
            if (_ctx is null) return null;

            try
            {
                using (StringWriter sw = new StringWriter())
                {
                    // Renders into a StringWriter instead of the response stream so the HTML can
                    // travel inside the JSON result.
                    ViewEngineResult viewResult = ViewEngines.Engines.FindPartialView(_ctx, "Grid/_ShareViewForm");
                    ViewDataDictionary<View> vData = new ViewDataDictionary<View>(RequestedView);
                    TempDataDictionary tData = new TempDataDictionary();

                    ViewContext viewContext = new ViewContext(_ctx, viewResult.View, vData, tData, sw);
                    viewResult.View.Render(viewContext, sw);

                    return sw.GetStringBuilder().ToString();
                }
            }
            catch (Exception ex)
            {
                // Any rendering exception is returned as the form text rather than thrown.
                return ex.Message;
            }
        }
        
        /// <summary>
        /// Sends only these members, leaving out the model, grid and view objects held by the base
        /// class.
        /// </summary>
        public override string GetJson()
        {
            return Serializer.Serialize(new
            {
                StateString,
                ViewNewNotSaved,
                Render,
                AdditionalParameters,
                Callback
            });
        }
    }
}
