/*
 * Builds the read-only detail view of one property definition. Get maps the tblKind row found by
 * id onto a new model, then fills extra lists through separate service calls: security entries,
 * the object kinds that use the property, the value-check setting and the value-list texts. When
 * the check type is SomeRequired, it also loads the objects whose values are required. If no row
 * exists for the id, it returns a model whose only content is the localized "record does not
 * exist" text in PropertyName. Get returns a fresh instance and leaves the one it is called on
 * unchanged, so callers use its return value, then GetViewModel.
 */
using Mimerex.API.Common.Model.Database.KindDataType;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions
{
    public class PropertyDefinitionDetailModel
    {
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
        private IPropertyDefinitionService propertyDefinitionService = new PropertyDefinitionService();

        public int KindId { get; set; }
        public string DataType { get; set; }
        public KindDataTypeIdEnum KindDataType { get; set; }
        public string PropertyName { get; set; }
        public bool IsSystem { get; set; }
        public bool SelectionOnly { get; set; }
        public string UsingListOfPropertyName { get; set; }
        public int? ValueListOfAnotherKindId { get; set; }
        public KindValueCheckType ValueCheckType { get; set; }
        /// <summary>
        /// These lists are created empty so the AddRange calls in Get always have a list to add to.
        /// </summary>
        public List<ObjectKindListItem> UsedInObjectKinds { get; set; } = new List<ObjectKindListItem>();
        public List<ObjectKindListItem> ValueCheckRequiredObjects { get; set; } = new List<ObjectKindListItem>();
        public List<ObjectKindSecurityListItem> KindSecurity { get; set; } = new List<ObjectKindSecurityListItem>();
        public List<string> ValueList { get; set; } = new List<string>();

        public Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.PropertyDefinitionDetailViewModel GetViewModel()
        {
            var viewModel = mapper.Map<Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.PropertyDefinitionDetailViewModel>(this);
            return viewModel;
        }

        public PropertyDefinitionDetailModel Get(int id)
        {
            var propertyDefinition = propertyDefinitionService.GetById(id);
            if (propertyDefinition == null)
            {
                return new PropertyDefinitionDetailModel
                {
                    PropertyName = ServiceDeskWebApp.Resources.Localization.RecordDoesNotExist
                };
            }
            // The profile below maps the name, kind id, select-only flag and other-kind id
            // explicitly. Other members are matched by name.
            var model = mapper.Map<PropertyDefinitionDetailModel>(propertyDefinition);

            model.KindSecurity.AddRange(propertyDefinitionService.GetKindSecurity(id));
            model.UsedInObjectKinds.AddRange(propertyDefinitionService.GetKindUsage(id));

            model.ValueCheckType = propertyDefinitionService.GetKindValueCheckSettings(id);
            // Only the text of each value-list entry is kept for display.
            model.ValueList.AddRange(propertyDefinitionService.GetValueListValues(id)?.Select(x => x.txtValue));

            // The row's raw data-type id is cast onto the enum for the view.
            model.KindDataType = (KindDataTypeIdEnum)propertyDefinition.KindDataTypeId;
            // A set ValueListOfAnotherKindId means this property reuses another property's value
            // list, so that property's name is looked up for display. It stays null if no such
            // property is found.
            if (model.ValueListOfAnotherKindId != null)
            {
                model.UsingListOfPropertyName = propertyDefinitionService.GetById(model.ValueListOfAnotherKindId.Value)?.txtName;
            }
            // Required objects matter only for SomeRequired checks. For any other check type this
            // list stays empty.
            if (model.ValueCheckType == KindValueCheckType.SomeRequired)
            {
                model.ValueCheckRequiredObjects.AddRange(propertyDefinitionService.GetKindValueCheckRequiredObjects(id));
            }
            return model;
        }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<PropertyDefinitionDetailModel, Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.PropertyDefinitionDetailViewModel>().ReverseMap();

                // The tblKind column names differ from the model's, so these members are mapped
                // one by one.
                CreateMap<Mimerex.API.Common.Model.Database.tblKind, PropertyDefinitionDetailModel>()
                        .ForMember(dest => dest.PropertyName, m => m.MapFrom(src => src.txtName))
                        .ForMember(dest => dest.KindId, m => m.MapFrom(src => src.intKindId))
                        .ForMember(dest => dest.SelectionOnly, m => m.MapFrom(src => src.bSelectOnly))
                        .ForMember(dest => dest.ValueListOfAnotherKindId, m => m.MapFrom(src => src.lintValueKindId));
            }
        }
    }
}
