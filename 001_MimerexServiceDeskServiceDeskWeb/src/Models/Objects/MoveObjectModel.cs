/*
 * Carries the data for moving selected objects to a destination, and maps itself to
 * MoveObjectViewModel through AutoMapper. The constructor settles the destination, stores the ids
 * and, for a single object, reads its class name and object name for display.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using AutoMapper;
using Dapper;
using Localization = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{

    public class MoveObjectModel
    {
        public IEnumerable<int> Ids { get; set; }

        public string ClassName { get; set; }

        public string ObjectName { get; set; }

        public int DestId { get; set; }

        public MoveObjectModel() { }

        public MoveObjectModel(IEnumerable<int> nodeIds, int? destinationId, bool templates)
        {
            // A null destination becomes -1. When templates are being moved, 0 or -1 is replaced
            // by the first object of the Templates class, or by 0 if there is no such object.
            var destId = destinationId ?? -1;
            if ((destId == 0 || destId == -1) && templates)
            {
                // set template root as initial destination folder
                destId = objectsService.GetObjectsByClassIds(new List<int>() { (int)API.AM.Model.ObjectClass.Code.Templates }).FirstOrDefault();
            }
            // With no ids nothing is stored, so DestId stays 0 even when a destination was
            // resolved above.
            if (nodeIds.Any())
            {
                Ids = nodeIds;
                DestId = destId;

                if (Ids.Count() == 1)
                {
                    var node = nodeService.GetById(Ids.FirstOrDefault());

                    ClassName = node.LocalizedClassName;
                    ObjectName = node.txtName;
                }
            }
        }

        public MoveObjectViewModel MapToViewModel()
        {
            var mapper = AutoMapperConfig.Configuration.CreateMapper();

            // Members are copied by name onto MoveObjectViewModel, as the nested profile declares.
            return mapper.Map<MoveObjectViewModel>(this);
        }

        /// <summary>
        /// Both services are created by field initializers, which run before the constructor body
        /// that uses them.
        /// </summary>
        IObjectService nodeService = new ObjectService();
        IObjectsService objectsService = new ObjectsService();

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<MoveObjectModel, MoveObjectViewModel>();
            }
        }
    }
}
