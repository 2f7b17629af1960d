/*
 * Pairs an asset check reason's numeric id with its display name.
 */
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AssetCheckReasonModel
    {
        public int id { get; set; }
        public string Name { get; set; }
    }
}
