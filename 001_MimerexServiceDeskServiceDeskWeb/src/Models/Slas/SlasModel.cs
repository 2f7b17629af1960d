/*
 * Wraps an SlasGrid for a view, and the constructor builds it, so Grid starts with its columns
 * declared and saved state loaded.
 */
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    public class SlasModel
    {
        public SlasGrid Grid { get; set; }

        public SlasModel()
        {
            Grid = new SlasGrid();
        }
    }
}
