/*
 * Wraps an application record with its scripts and passes admin edits and lookups straight to an
 * application service, converting between view models and App objects with AutoMapper. Each
 * instance builds its own service and mapper. The nested profile defines how an AppModel becomes
 * an AppDetailViewModel, deriving the detail flags from the Scripts collection.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications
{
    public class AppModel : App
    {
        public IEnumerable<Script> Scripts { get; set; }

        class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                // The flags are computed over Scripts. With no scripts, All yields IsCompilable
                // true while IsCertified and Warning are false. With one compilable, unsigned,
                // warning-free script, the view shows it as compilable but neither certified nor
                // warned.
                CreateMap<AppModel, AppDetailViewModel>()
                    .ForMember(dest => dest.Scripts, m => m.MapFrom(src => src.Scripts.Select(s => s.Name).ToList()))
                    .ForMember(dest => dest.IsCompilable, m => m.MapFrom(src => src.Scripts.All(x => x.IsCompilable)))
                    .ForMember(dest => dest.IsCertified, m => m.MapFrom(src => src.IsCertified()))
                    .ForMember(dest => dest.Warning, m => m.MapFrom(src => src.HasAnyWarning()));
            }
        }

        IAppService appService = new AppService();
        private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();


        public AppModel()
        { }


        public void CreateOrUpdate(EditAppViewModel model)
        {
            var app = mapper.Map<App>(model);
            appService.UpdateOrCreate(app);
        }

        public void AllowOrBlock(int id, bool allow)
        {
            appService.AllowOrBlock(id, allow);
        }

        public void Delete(int id)
        {
            appService.Delete(id);
        }

        public bool IsNameAlreadyUsed(int? id, string name)
        {
            return appService.IsNameAlreadyUsed(id, name);
        }


        public AppDetailViewModel MapToViewModel(int appId)
        {
            var app = appService.GetById(appId);
            return mapper.Map<AppDetailViewModel>(app);
        }

        public EditAppViewModel ToEditAppViewModel(int appId)
        {
            var app = appService.GetById(appId);
            return mapper.Map<EditAppViewModel>(app);
        }

        public int? GetIdByName(string name)
        {
            return appService.GetIdByName(name);
        }

        /// <summary>
        /// True when at least one script has a non-empty Codesign, so one signed script among
        /// several unsigned ones is enough. Scripts must be set first, since Any throws on a null
        /// sequence.
        /// </summary>
        public bool IsCertified()
        {
            return Scripts.Any(script => !string.IsNullOrEmpty(script.Codesign));
        }

        public bool HasAnyWarning()
        {
            return Scripts.Any(script => script.Warning);
        }
    }
}
