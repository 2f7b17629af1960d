/*
 * Carries an optional health id together with its description text.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
    public class ObjectHealthModel
    {
        public int? HealthId { get; set; }
        public string Description { get; set; }
    }
}
