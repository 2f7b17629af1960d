/*
 * Edit-form model for one ticket type (process). It carries the name, description and health
 * impact that the form edits, builds the health-impact dropdown from the object health service,
 * and loads and saves through the process service. Loading goes through GetEditProcessModel, and
 * saving goes through CreateOrUpdate, which chooses between insert and update by the id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class EditProcessModel
    {
        public int id { get; set; }
        public string TicketType { get; set; }
        public string Description { get; set; }

        public ObjectHealthImpact ObjectHealthImpact { get; set; }
        /// <summary>
        /// Lists every health impact the service returns and marks the item whose id equals
        /// selected; if no id matches, no item is selected.
        /// </summary>
        public IEnumerable<SelectListItem> GetObjectHealthImpact(int selected)
        {
            var list = new List<SelectListItem>();

            var service = (IObjectHealthService)new ObjectHealthService();
            var healthImpacts = service.GetAllTicketTypeNodeHealthImpacts();

            list.AddRange(healthImpacts.Select(o => new SelectListItem
            {
                Selected = o.id == selected,
                Value = o.id.ToString(),
                Text = o.Name
            }));

            return list;
        }

        public static EditProcessModel GetEditProcessModel(int id)
        {
            IProcessService service = new ProcessService();
            return service.Get(id);
        }
        public static void CreateOrUpdate(EditProcessModel model)
        {
            IProcessService service = new ProcessService();
            // The enum value is stored as its integer id in TicketTypeNodeHealthImpactId.
            var processModel = new TicketType()
            {
                _TicketType = model.TicketType,
                Description = model.Description,
                TicketTypeNodeHealthImpactId = (int)model.ObjectHealthImpact
            };
            // An id of 0 marks a new record. Create's returned key is written back into model.id
            // so the caller holds the saved record's id. Any other id updates that existing row.
            if (model.id == 0)
            {
                model.id = service.Create(processModel);
            }
            else
            {
                processModel.id = model.id;
                service.Edit(processModel);
            }
        }
    }
}
