/*
 * Declares a model class that holds no data and has only an empty parameterless constructor.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SectionTickectLinksModel
    {
        public SectionTickectLinksModel()
        {

        }
    }
}
