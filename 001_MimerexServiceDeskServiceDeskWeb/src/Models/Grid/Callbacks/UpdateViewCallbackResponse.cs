/*
 * Handles a grid view update callback by running the inherited UpdateRequestedView, either
 * directly or through TaskWithHttpContext.Run, and then returns inherited state values as JSON.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    public class UpdateViewCallbackResponse : CallbackResponse
    {
        public UpdateViewCallbackResponse(CallbackModel model, WebGrid grid) : base(model, grid) { }

        public override async System.Threading.Tasks.Task ExecuteAsync()
        {
            // The async path wraps the synchronous Execute instead of repeating it, so both entry
            // points do the same update.
            await TaskWithHttpContext.Run(() => Execute());
        }

        public override void Execute()
        {
            UpdateRequestedView();
        }

        public override string GetJson()
        {
            // The anonymous type's camelCase member names become the JSON keys, so renaming them
            // changes the response shape.
            return Serializer.Serialize(new
            {
                stateString = StateString,
                viewNewNotSaved = ViewNewNotSaved,
                additionalParameters = AdditionalParameters,
                callback = Callback
            });
        }
    }
}
