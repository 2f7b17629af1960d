/*
 * Suggest query model that adds a label for the all-classes option.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes
{
    public class SuggestClassModel : SuggestQueryModel
    {

        public string AllClassesLabel { get; set; }

    }
}
