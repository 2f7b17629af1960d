/*
 * Page model that builds an opening-hours grid when it is constructed.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours
{
    public class OpeningHoursModel
    {
        public OpeningHoursGrid Grid { get; set; }

        public OpeningHoursModel()
        {
            Grid = new OpeningHoursGrid();
        }
    }
}
