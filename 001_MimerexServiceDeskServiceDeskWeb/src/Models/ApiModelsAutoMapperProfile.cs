using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.RequestParticipants;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class ApiModelsAutoMapperProfile : Profile
	{
		public ApiModelsAutoMapperProfile()
		{
			// List of models to domain models (for Datatable render)
			CreateMap<App, AppModel>();


			// It is neccessary to create additional mapping here to view models
			CreateMap<App, EditAppViewModel>();
			// Edit view models need their own maps next to the list models above, or mapping to
			// them fails at runtime.
			CreateMap<Script, EditScriptViewModel>();

			CreateMap<tPerson, RequestParticipantsCollectionViewModel>();

			CreateMap<NodeRelationType, EditLinkTypeViewModel>()
				.ForMember(dest => dest.Multiplicity, m =>
				{
					// The OneToMany flag becomes a localized display text, so only the two values
					// OneToMany and ManyToMany can come out.
					m.MapFrom(src => src.OneToMany ? Localization.OneToMany : Localization.ManyToMany);
				});
		}
	}
}
