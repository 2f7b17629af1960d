using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    public class Sort
    {
        public SortDirection Direction { get; set; }
        /// <summary>
        /// Priority of this column among several sorted columns.
        /// </summary>
        public int Order { get; set; } // upořádání více sloupců, přednost d
    }
}
