/*
 * Acts as the root of an application export and import in XML. LoadApp reads an application and
 * its scripts through the app service, copies them into ApplicationXmlModel and ScriptXmlModel
 * objects, and appends the result to Applications. Import goes the other way: it maps the first
 * entry back to App and Script entities with AutoMapper and passes them to the service.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.XmlExport
{
    [XmlRoot("MimerexApplication")]
    public class MimerexApplicationXmlModel
    {
        [XmlArrayItem("Application")]
        public List<ApplicationXmlModel> Applications { get; set; }

        /// <summary>
        /// New instances take the current model version. Deserializing XML that carries the
        /// attribute replaces it with the file's value.
        /// </summary>
        [XmlAttribute]
        public string ModelVersion { get; set; } = ActualModelVersion;

        protected const string ActualModelVersion = "1";

        /// <summary>
        /// Can be called again to add more applications. The list is created on the first call.
        /// </summary>
        public void LoadApp(int appId)
        {
            IAppService service = new Service.Common.Implementation.AppService();

            var app = GetAppXmlModel(service, appId);
            if (Applications == null)
            {
                Applications = new List<ApplicationXmlModel>();
            }
            Applications.Add(app);
        }

        /// <summary>
        /// Uses the requested appId as the exported id, and copies every script field one by one.
        /// </summary>
        private ApplicationXmlModel GetAppXmlModel(IAppService service, int appId)
        {
            var app = service.GetById(appId);
            return new ApplicationXmlModel
            {
                id = appId,
                Name = app.Name,
                Description = app.Description,
                Scripts = app.Scripts.Select(item => new ScriptXmlModel
                {
                    id = item.id,
                    Name = item.Name,
                    Code = item.Code,
                    IsLibCode = item.IsLibCode,
                    Codesign = item.Codesign
                })
                .ToArray()
            };
        }

        /// <summary>
        /// Applications must be set before calling this. Only the first application and its scripts
        /// are imported; any later entries are ignored.
        /// </summary>
        public void Import()
        {
            var service = new Service.Common.Implementation.AppService();
            
            var mapper = AutoMapperConfig.Configuration.CreateMapper();
            var app = mapper.Map<App>(Applications.FirstOrDefault());
            var scripts = mapper.Map<IList<Script>>(Applications.FirstOrDefault()?.Scripts);

            service.Import(app, scripts);
        }
    }
}
