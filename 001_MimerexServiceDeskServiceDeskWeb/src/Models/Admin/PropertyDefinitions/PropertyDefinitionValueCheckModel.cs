/*
 * Holds a property's value-check rule: the check type and, for SomeRequired, the classes that must
 * carry a value. The id constructor loads the name and check type. Only for SomeRequired does it
 * turn the service's required objects into suggestion entries and collect the distinct ids among
 * them. A posted form returns through GetFromViewModel, and UpdateValueCheck parses the
 * RequiredClasses string, split on commas, into RequiredClassesIds before handing the model to the
 * service.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions
{
    public class PropertyDefinitionValueCheckModel
    {
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
        private IPropertyDefinitionService propertyDefinitionService = new PropertyDefinitionService();

        public string Name { get; set; }
        public int KindId { get; set; }
        public KindValueCheckType ValueCheckType { get; set; }
        public IEnumerable<int> RequiredClassesIds { get; set; }
        public string RequiredClasses { get; set; }
        /// <summary>
        /// Starts empty, so for check types other than SomeRequired the view gets an empty list
        /// rather than null.
        /// </summary>
        public List<SuggestDictModel> RequiredClassesSuggests { get; set; } = new List<SuggestDictModel>();

        public PropertyDefinitionValueCheckModel()
        {

        }

        public PropertyDefinitionValueCheckModel(int id)
        {
            var prop = propertyDefinitionService.GetById(id);
            Name = prop.txtName;
            KindId = id;
            ValueCheckType = propertyDefinitionService.GetKindValueCheckSettings(id);
            // Suggestions and ids are loaded only for SomeRequired. Otherwise RequiredClassesIds
            // stays null.
            if (ValueCheckType == KindValueCheckType.SomeRequired)
            {
                RequiredClassesSuggests = mapper.Map<List<ObjectKindListItem>, List<SuggestDictModel>>(propertyDefinitionService.GetKindValueCheckRequiredObjects(id).ToList());
                // Entries without an Id are skipped and duplicates collapse. For example, ids 3,
                // null, 3, 5 give [3, 5].
                RequiredClassesIds = RequiredClassesSuggests.Where(x => x.Id.HasValue).Select(x => x.Id.Value).Distinct().ToList();
            }
        }

        public PropertyDefinitionValueCheckViewModel GetViewModel()
        {
            return mapper.Map<PropertyDefinitionValueCheckViewModel>(this);
        }

        public static PropertyDefinitionValueCheckModel GetFromViewModel(PropertyDefinitionValueCheckViewModel model)
        {
            return AutoMapperConfig.Configuration.CreateMapper().Map<PropertyDefinitionValueCheckModel>(model);
        }

        public void UpdateValueCheck()
        {
            // The ids are rebuilt from the posted string, replacing any loaded by the constructor,
            // before the service reads this model.
            RequiredClassesIds = RequiredClasses.ToIntList(',');
            propertyDefinitionService.UpdateValueCheck(this);
        }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<PropertyDefinitionValueCheckModel, PropertyDefinitionValueCheckViewModel>().ReverseMap();
            }
        }
    }
}
