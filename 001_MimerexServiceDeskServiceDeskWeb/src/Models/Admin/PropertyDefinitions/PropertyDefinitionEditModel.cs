/*
 * Edits a property definition's basic settings: name, order, flags, data type and icon. Get loads
 * the tblKind row for an id, or starts from an empty tblKind when the id is null, maps it onto a
 * new model and derives Inherit from the row's flags. GetViewModel adds the data-type dropdown and
 * records the current type as OldDataTypeId. A posted view model comes back through
 * GetFromViewModel, and CreateOrUpdate passes the model itself to the service and returns the
 * service's integer result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using AutoMapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions
{
    public class PropertyDefinitionEditModel
    {
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();
        private IPropertyDefinitionService propertyDefinitionService = new PropertyDefinitionService();
        public int? Id { get; set; }
        public string Name { get; set; }
        public int? Order { get; set; }
        public bool IsSystem { get; set; }
        public bool Inherit { get; set; }
        public bool Global { get; set; }
        public bool Unique { get; set; }
        public bool DeleteWhenCopying { get; set; }
        public int DataTypeId { get; set; }
        public int IconId { get; set; }

        public PropertyDefinitionEditViewModel GetViewModel()
        {
            var viewModel = mapper.Map<PropertyDefinitionEditViewModel>(this);
            // The dropdown is built from this model's DataTypeId, so the current type comes out
            // preselected.
            viewModel.AllDataTypes = GetDataTypesList();
            // Keeps the type shown when the form opens, next to whatever DataTypeId the user later
            // posts.
            viewModel.OldDataTypeId = viewModel.DataTypeId;

            return viewModel;
        }

        public static PropertyDefinitionEditModel GetFromViewModel(PropertyDefinitionEditViewModel viewModel)
        {
            return AutoMapperConfig.Configuration.CreateMapper().Map<PropertyDefinitionEditModel>(viewModel);
        }

        public PropertyDefinitionEditModel Get(int? id)
        {
            // A blank entity is the default, so the null-id path maps empty values instead of
            // mapping null.
            var model = new tblKind();
            if (id != null)
            {
                model = propertyDefinitionService.GetById(id.Value);
                var editModel = mapper.Map<PropertyDefinitionEditModel>(model);
                // Inherit is stored inverted as the NotInherited bit, and null flags count as 0.
                // For example, intFlags null gives 0, so no NotInherited bit is set and Inherit is
                // true. With the bit set, Inherit is false.
                editModel.Inherit = !((tblKind.KindFlags)model.intFlags.GetValueOrDefault()).HasFlag(tblKind.KindFlags.NotInherited);
                return editModel;
            }
            var newEditModel = mapper.Map<PropertyDefinitionEditModel>(model);
            newEditModel.Inherit = !((tblKind.KindFlags)model.intFlags.GetValueOrDefault()).HasFlag(tblKind.KindFlags.NotInherited);
            return newEditModel;
        }

        public IEnumerable<SelectListItem> GetDataTypesList()
        {
            // Entries with data type id 4 are left out of the choices. The query is deferred, so
            // Selected compares against DataTypeId when the list is enumerated. For example,
            // DataTypeId 2 marks the entry with id 2.
            var typesList = propertyDefinitionService.GetKindDataTypes().Where(y => y.KindDataTypeId != 4)
                .Select(x => new SelectListItem
                {
                    Text = x.DataTypeName,
                    Value = x.KindDataTypeId.ToString(),
                    Selected = x.KindDataTypeId == DataTypeId
                });
            return typesList;
        }

        public int CreateOrUpdate()
        {
            return propertyDefinitionService.CreateOrUpdate(this);
        }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<PropertyDefinitionEditModel, PropertyDefinitionEditViewModel>().ReverseMap();

                // Entity columns are renamed onto model members. Inherit is set in Get from the
                // flags instead.
                CreateMap<tblKind, PropertyDefinitionEditModel>()
                    .ForMember(dest => dest.Name, m => m.MapFrom(src => src.txtName))
                    .ForMember(dest => dest.Id, m => m.MapFrom(src => src.intKindId))
                    .ForMember(dest => dest.IsSystem, m => m.MapFrom(src => src.IsSystem))
                    .ForMember(dest => dest.Order, m => m.MapFrom(src => src.intOrder))
                    .ForMember(dest => dest.Unique, m => m.MapFrom(src => src.bolUnique))
                    .ForMember(dest => dest.Global, m => m.MapFrom(src => src.bolGlobalScope))
                    .ForMember(dest => dest.DeleteWhenCopying, m => m.MapFrom(src => src.CleanValueByCopying))
                    .ForMember(dest => dest.DataTypeId, m => m.MapFrom(src => src.KindDataTypeId))
                    .ForMember(dest => dest.IconId, m => m.MapFrom(src => src.lintIconId));
            }
        }
    }
}
