/*
 * Prepares a type change for the selected objects. It keeps their ids both as a sequence and as
 * JSON. When exactly one object is selected, it preselects that object's current class; with
 * several ids TypeId is 0, and with no ids every property stays unset.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{
    public class ChangeObjectTypeModel
    {
        public IEnumerable<int> Ids { get; set; }

        public string IdsJson { get; set; }

        public int? TypeId { get; set; }

        public bool SkipCheck { get; set; }

        public ChangeObjectTypeModel() { }

        public ChangeObjectTypeModel(IEnumerable<int> nodeIds)
        {
            if (nodeIds.Any())
            {
                Ids = nodeIds;
                IdsJson = JsonConvert.SerializeObject(nodeIds);
                TypeId = 0;

                if (Ids.Count() == 1)
                {
                    var node = nodeService.GetById(Ids.FirstOrDefault());

                    TypeId = node.lintClassId;
                }
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this service already exists when
        /// the constructor calls GetById.
        /// </summary>
        IObjectService nodeService = new ObjectService();
    }
}
