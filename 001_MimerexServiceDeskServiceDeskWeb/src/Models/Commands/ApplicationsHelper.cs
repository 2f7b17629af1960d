/*
 * Data holder for one application's id and its enabled and certified flags.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ApplicationsHelper
    {
        public int ApplicationId { get; set; }
        public bool IsEnabled { get; set; }

        public bool IsCertified { get; set; }
    }
}
