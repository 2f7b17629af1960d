/*
 * Describes the XML form of one script, with its id as an attribute. A private AutoMapper profile
 * maps it onto the Script entity so that imported scripts can be stored.
 */
using System.Web;
using System.Xml.Serialization;
using Mimerex.API.Common.Model.Database;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.XmlExport
{
    public class ScriptXmlModel
    {
        [XmlAttribute]
        public int id { get; set; }

        public string Name { get; set; }

        public string Code { get; set; }

        public bool IsLibCode { get; set; }

        public string Codesign { get; set; }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<ScriptXmlModel, Script>();
            }
        }
    }
}
