/*
 * Applies a column-visibility change sent from the grid client. The requested view takes the
 * listed columns, is stored in the grid and saved for the current person, and is then sent back.
 */
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;

public class ColumnsChangeCallbackResponse : CallbackResponse
{
    public ColumnsChangeCallbackResponse(CallbackModel model, WebGrid grid) : base(model, grid)
    {
    }

    public override async Task ExecuteAsync()
    {
        await TaskWithHttpContext.Run(() =>
        {
            Execute();
        });
    }

    public override void Execute()
    {
        UpdateRequestedView();
        // The list is comma-separated, so "Name,Status" gives two column names.
        var columns = _model.additionalData["__columns"].Split(',');
        RequestedView.UpdateVisibleColumns(columns);

        _grid.UpdateOrCreate(RequestedView);
        _grid.SaveState(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
    }

    public override string GetJson()
    {
        // The anonymous object's property names become the JSON keys the client receives.
        return Serializer.Serialize(new { View = RequestedView, StateString, ViewNewNotSaved, AdditionalParameters, Callback });
    }
}
