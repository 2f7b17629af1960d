/*
 * Holds a selected value and four display flags; it has no behaviour of its own.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class CustomItemColumnValuesHelper
    {
        public int Selected { get; set; }
        public bool ShowPrevNode { get; set; }
        public bool ShowNextNode { get; set; }
        public bool ShowNextParent { get; set; }
        public bool ShowInner { get; set; }
    }
}
