/*
 * Holds the grid for the property definitions admin page. The parameterless constructor creates
 * the grid, so a new model has it ready.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
    public class PropertyDefinitionsViewModels
    {
        public PropertyDefinitionsGrid Grid { get; set; }

        public PropertyDefinitionsViewModels()
        {
            Grid = new PropertyDefinitionsGrid();
        }
    }
}
