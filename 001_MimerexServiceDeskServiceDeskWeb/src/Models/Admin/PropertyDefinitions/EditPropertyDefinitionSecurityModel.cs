/*
 * Holds one role-based access rule for a property kind: read and modify flags, a role and an
 * optional class. It moves that rule between the view model, the KindRight database entity and the
 * property definition service. The constructor picks its path by the kind-right id: a nonzero id
 * loads the stored rule and maps it onto this instance, and zero starts a new rule with only the
 * kind id set. CreateOrUpdate maps the instance back into a KindRight and hands it to the service.
 * The nested profile declares both mappings in each direction.
 */
using System.Collections.Generic;
using System.Web;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;
using Newtonsoft.Json;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions
{
    public class EditPropertyDefinitionSecurityModel
    {
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
        private IPropertyDefinitionService propertyDefinitionService = new PropertyDefinitionService();

        public int KindId { get; set; }
        public bool CanRead { get; set; }
        public bool CanModify { get; set; }
        public int RoleId { get; set; }
        public int KindRightId { get; set; }
        public int ClassId { get; set; }
        public PropertyDefinitionSecurityGrid Grid { get; set; }

        public EditPropertyDefinitionSecurityModel()
        {

        }

        public EditPropertyDefinitionSecurityModel(int kindId, int kindRightId)
        {
            // A nonzero id means an existing rule is being edited. Its stored values are copied
            // onto this object, then KindRightId is set again so it holds the requested id
            // whatever the map copied.
            if (kindRightId != 0)
            {
                var kindRightModel = propertyDefinitionService.GetKindRight(kindRightId);
                mapper.Map(kindRightModel, this);
                this.KindRightId = kindRightId;
            }
            else
            {
                KindId = kindId;
            }
        }

        public void CreateOrUpdate()
        {
            KindRight kindRight = mapper.Map<KindRight>(this);
            // The entity's id comes from KindRightId, not from the name-based map, so an update
            // targets the row this model was loaded for.
            kindRight.id = this.KindRightId;
            // A ClassId of 0 means no class was chosen, so it is stored as null rather than as
            // class 0.
            kindRight.ClassId = kindRight.ClassId == 0 ? null : kindRight.ClassId;
            propertyDefinitionService.CreateOrUpdateKindRight(kindRight);
        }

        public void Delete(IEnumerable<int> ids)
        {
            propertyDefinitionService.DeleteKindRights(ids);
        }

        public EditPropertyDefinitionSecurityViewModel GetViewModel()
        {
            return mapper.Map<EditPropertyDefinitionSecurityViewModel>(this);
        }

        public static EditPropertyDefinitionSecurityModel GetFromViewModel(EditPropertyDefinitionSecurityViewModel model)
        {
            return AutoMapperConfig.Configuration.CreateMapper().Map<EditPropertyDefinitionSecurityModel>(model);
        }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<EditPropertyDefinitionSecurityModel, EditPropertyDefinitionSecurityViewModel>().ReverseMap();
                CreateMap<EditPropertyDefinitionSecurityModel, KindRight>().ReverseMap();
            }
        }
    }
}
