/*
 * Holds an optional kind id and flags for system, multi-select, property editing and a new button.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class PropertyDefinitionsHelper
    {
        public int? KindId { get; set; }
        public bool System { get; set; }
        public bool Multiselect { get; set; }
        public bool ShowEditProperties { get; set; }
        public bool ShowNewButton { get; set; }
    }
}
