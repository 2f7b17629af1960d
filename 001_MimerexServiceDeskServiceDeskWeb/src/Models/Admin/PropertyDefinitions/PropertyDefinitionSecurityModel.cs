/*
 * Gathers what the security page for one property needs. The constructor fills the kind id, the
 * property's name, looked up through the service, and a PropertyDefinitionSecurityGrid built for
 * the same id. GetViewModel maps the result to the view model.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;
using Newtonsoft.Json;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions
{
    public class PropertyDefinitionSecurityModel
    {
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
        private IPropertyDefinitionService propertyDefinitionService = new PropertyDefinitionService();

        public string Name { get; set; }
        public int KindId { get; set; }
        public PropertyDefinitionSecurityGrid Grid { get; set; }

        public PropertyDefinitionSecurityModel(int id)
        {
            this.Grid = new PropertyDefinitionSecurityGrid(id);
            // If no property exists with this id, Name is left null. The grid and kind id are
            // still set.
            this.Name = propertyDefinitionService.GetById(id)?.txtName;
            this.KindId = id;
        }

        public PropertyDefinitionSecurityViewModel GetViewModel()
        {
            return mapper.Map<PropertyDefinitionSecurityViewModel>(this);
        }

        private class AutoMapperProfile: Profile
        {
            public AutoMapperProfile() 
            {                
                CreateMap<PropertyDefinitionSecurityModel, PropertyDefinitionSecurityViewModel>().ReverseMap();
            }
        }
    }
}
