/*
 * Carries a server's id, active flag and selected count. The empty constructor allows building an
 * instance through its setters instead.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers
{
    public class ServerJsonModel
    {
        public int ServerId { get; set; }
        public bool IsActive { get; set; }
        public int SelectedCount { get; set; }

        public ServerJsonModel() { }

        public ServerJsonModel(int id, bool active, int selected)
        {
            this.ServerId = id;
            this.IsActive = active;
            this.SelectedCount = selected;
        }
    }
}
