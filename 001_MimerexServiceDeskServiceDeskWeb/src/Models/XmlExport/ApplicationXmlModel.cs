/*
 * Describes the XML form of one application, with its id as an attribute and its scripts as Script
 * elements. A private AutoMapper profile maps it onto the App entity when importing.
 */
using System;
using System.Web;
using System.Xml.Serialization;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using AutoMapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.XmlExport
{
    public class ApplicationXmlModel
    {
        /// <summary>
        /// Left out of the XML entirely, so it never round-trips through an export.
        /// </summary>
        [XmlIgnore]
        public int NewApplicationId { get; set; }

        [XmlAttribute]
        public int id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
        
        /// <summary>
        /// Starts as an empty array rather than null, so a new instance already has a Scripts
        /// collection.
        /// </summary>
        [XmlArrayItem("Script")]
        public ScriptXmlModel[] Scripts { get; set; } = Array.Empty<ScriptXmlModel>();

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<ApplicationXmlModel, App>();
            }
        }
    }
}
