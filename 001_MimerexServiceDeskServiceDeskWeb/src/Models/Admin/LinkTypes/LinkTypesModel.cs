/*
 * Handles admin edits of link types. It maps an EditLinkTypeViewModel to a NodeRelationType entity
 * for saving through an object relation service, and it loads an entity by id and maps it back for
 * the edit form. Delete passes the id straight to the service, and no method here uses the
 * inherited NodeRelationType members.
 */
using Mimerex.API.Common.Model.Database;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.AutoMapperConfig;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.LinkTypes
{
    public class LinkTypesModel : NodeRelationType
    {
        private IObjectRelationService objectRelationService = new ObjectRelationService();
        private IMapper mapper = Configuration.CreateMapper();

        public LinkTypesModel()
        {
        }

        public void CreateOrUpdate(EditLinkTypeViewModel model)
        {
            var dbModel = mapper.Map<NodeRelationType>(model);

            objectRelationService.CreateOrUpdateType(dbModel);
        }

        public void Delete(int id)
        {
            objectRelationService.DeleteType(id);
        }

        public EditLinkTypeViewModel ToEditLinkTypeViewModel(int id)
        {
            var dbModel = objectRelationService.GetTypeById(id);

            return mapper.Map<EditLinkTypeViewModel>(dbModel);
        }
    }
}
