/*
 * Wraps a new ProcessesGrid, whose constructor declares the columns and loads the saved state.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class ProcessesModel
    {
        public ProcessesGrid Grid { get; set; }

        public ProcessesModel()
        {
            Grid = new ProcessesGrid();
        }
    }
}
