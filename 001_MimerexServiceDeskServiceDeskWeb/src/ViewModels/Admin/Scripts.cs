/*
 * View models for the scripting admin pages: creating a script from a template, editing and
 * renaming a script, and showing and editing an app. Every form model that is written back has a
 * nested AutoMapper profile that maps it onto the Script or App entity. A new script starts from
 * ScriptTemplates.Templates. The constructor offers every template and preselects the Empty one.
 * The mapping later looks up the chosen template again to produce the script's code and its
 * library flag.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using AutoMapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
    public class NewScriptViewModel
    {
        public int AppId { get; set; }

        public string Name { get; set; }

        public IEnumerable<SelectListItem> Templates { get; set; }
        public string TemplateNames { get; set; }
        public int TemplateType { get; set; }

        public NewScriptViewModel()
        {
            // Each dropdown item uses the template's enum value, as an integer string, for its
            // value and the template's SelectName for its text. TemplateNames serialises every
            // template's type and name to JSON as objects with t and name members.
            var templates = ScriptTemplates.Templates;
            var selected = ScriptTemplateType.Empty;
            // Templates is a deferred LINQ query, so it is evaluated again each time it is
            // enumerated.
            Templates = templates.Select(t => new SelectListItem
            {
                Value = ((int)t.Type).ToString(),
                Text = t.SelectName,
                Selected = t.Type == selected
            });
            TemplateNames = JsonConvert.SerializeObject(templates.Select(x => new { t = x.Type, name = x.Name }));
            // Name starts as the name of the Empty template, the same one preselected in the
            // dropdown.
            Name = templates.FirstOrDefault(x => x.Type == selected).Name;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the template list and default name are set
        /// before AppId.
        /// </summary>
        public NewScriptViewModel(int appId) : this()
        {
            AppId = appId;
        }

        class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                // Before members are mapped, LastChanged is stamped with the current UTC time and
                // IsCompilable is set to true. Code comes from the template whose type equals
                // TemplateType cast to ScriptTemplateType, via GetFinalCode with the script name,
                // and IsLibCode is copied from that same template. TemplateType must therefore be
                // one of the values offered in Templates.
                CreateMap<NewScriptViewModel, Script>()
                    .BeforeMap((s, t) => t.LastChanged = DateTime.UtcNow)
                    .BeforeMap((s, t) => t.IsCompilable = true)
                    .ForMember(dest => dest.Code, m => m.MapFrom(src => ScriptTemplates.Templates.FirstOrDefault(x => x.Type == (ScriptTemplateType)src.TemplateType).GetFinalCode(src.Name)))
                    .ForMember(dest => dest.IsLibCode, m => m.MapFrom(src => ScriptTemplates.Templates.FirstOrDefault(x => x.Type == (ScriptTemplateType)src.TemplateType).IsLibCode));
            }
        }
    }

    public class EditScriptViewModel
    {
        public int Id { get; set; }
        public int AppId { get; set; }
        public bool IsPopup { get; set; }

        public string Name { get; set; }

        public string Code { get; set; }
        public string Errors { get; set; }
        public string Warnings { get; set; }

        class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                // Maps onto Script by matching member names, with nothing configured explicitly.
                CreateMap<EditScriptViewModel, Script>();
            }
        }
    }

    public class RenameScriptViewModel
    {
        public int ScriptId { get; set; }
        public int AppId { get; set; }

        public string Name { get; set; }

        public RenameScriptViewModel() { }
        public RenameScriptViewModel(int appId, int scriptId, string name)
        {
            AppId = appId;
            ScriptId = scriptId;
            Name = name;
        }

        class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                // ScriptId has no same-named member on Script, so it is mapped to id explicitly,
                // while AppId and Name are mapped by name.
                CreateMap<RenameScriptViewModel, Script>()
                    .ForMember(d => d.id, c => c.MapFrom(s => s.ScriptId));
            }
        }
    }

    public class AppDetailViewModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsCompilable { get; set; }
        public bool IsCertified { get; set; }
        public bool Warning { get; set; }
        public List<string> Scripts { get; set; }
    }

    public class EditAppViewModel
    {
        public int? Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                // Maps Id, Name and Description onto App by name.
                CreateMap<EditAppViewModel, App>();
            }
        }
    }
}
