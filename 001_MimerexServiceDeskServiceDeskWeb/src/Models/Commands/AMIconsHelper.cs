/*
 * Plain data holder: an optional icon id plus three flags, with no logic of its own.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class AMIconsHelper
    {
        public int? IconId { get; set; }
        public bool System { get; set; }
        public bool IsUsed { get; set; }
        public bool Multiselect { get; set; }
    }
}
