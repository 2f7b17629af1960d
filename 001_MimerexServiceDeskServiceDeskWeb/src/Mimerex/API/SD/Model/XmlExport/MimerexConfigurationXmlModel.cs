using System.Collections.Generic;
using System.Xml.Serialization;

namespace Mimerex.API.SD.Model.XmlExport
{
    /// <summary>
    /// A section tree as an XML file (Sections.Export, Sections.Import): each section with its
    /// settings and its process by name; ParentId refers to another section of the file.
    /// </summary>
    [XmlRoot("MimerexConfiguration")]
    public class MimerexConfigurationXmlModel
    {
        [XmlAttribute]
        public string Version { get; set; }

        [XmlArray("Sections"), XmlArrayItem("Section")]
        public List<SectionXmlModel> Sections { get; set; } = new List<SectionXmlModel>();
    }

    public class SectionXmlModel
    {
        [XmlAttribute]
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Description { get; set; }
        public string Process { get; set; }
        public string Email { get; set; }
        public string Keywords { get; set; }
        public string TicketNameTemplate { get; set; }
        public string MessageTagPrefix { get; set; }
        public string MessageTagSuffix { get; set; }
        public double? Order { get; set; }
        public bool Folder { get; set; }
        public bool InheritRights { get; set; }
    }
}
