/*
 * Edits a property's value list: whether only listed values may be chosen, whether another
 * property's list is reused, and the list entries themselves. The id constructor reads these from
 * the tblKind row and from the service's stored values. GetFromViewModel first deserializes the
 * posted JSON string of entries into the view model, then maps it. UpdateValueList hands the model
 * to the service.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions
{
    public class PropertyDefinitionValueListModel
    {
        private IPropertyDefinitionService propertyDefinitionService = new PropertyDefinitionService();
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();

        public string Name { get; set; }
        public int KindId { get; set; }
        public int AnotherPropertyId { get; set; }
        public bool OnlySelection { get; set; }
        public bool UseListOfAnotherProperty { get; set; }
        public bool ValueList { get; set; }
        public List<tblKindValue> ValueListValues { get; set; } = new List<tblKindValue>();

        public PropertyDefinitionValueListModel()
        {

        }

        public PropertyDefinitionValueListModel(int id)
        {
            var prop = propertyDefinitionService.GetById(id);
            Name = prop.txtName;
            OnlySelection = prop.bSelectOnly;
            // Reusing another property's list is recorded as the ValueListOfThisKind bit. Null
            // flags count as 0, which reads as false.
            UseListOfAnotherProperty = ((tblKind.KindFlags)prop.intFlags.GetValueOrDefault()).HasFlag(tblKind.KindFlags.ValueListOfThisKind);
            // Becomes 0 when the row names no other property.
            AnotherPropertyId = prop.lintValueKindId.GetValueOrDefault();
            ValueListValues.AddRange(propertyDefinitionService.GetValueListValues(prop.intKindId));

            // True exactly when at least one stored value exists. For example, three stored
            // entries give true and none give false.
            ValueList = ValueListValues.Any();
            KindId = id;
        }

        public void UpdateValueList()
        {
            propertyDefinitionService.UpdateValueList(this);
        }

        public PropertyDefinitionValueListViewModel GetViewModel()
        {
            return mapper.Map<PropertyDefinitionValueListViewModel>(this);
        }

        public static PropertyDefinitionValueListModel GetFromViewModel(PropertyDefinitionValueListViewModel model)
        {
            // This must run before mapping so the deserialized entries are what gets copied to the
            // model. Note that it also overwrites ValueListValues on the passed view model.
            model.ValueListValues = JsonConvert.DeserializeObject<List<tblKindValue>>(model.ValueListValuesJson);
            return AutoMapperConfig.Configuration.CreateMapper().Map<PropertyDefinitionValueListModel>(model);
        }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<PropertyDefinitionValueListModel, PropertyDefinitionValueListViewModel>().ReverseMap();
            }
        }
    }
}
