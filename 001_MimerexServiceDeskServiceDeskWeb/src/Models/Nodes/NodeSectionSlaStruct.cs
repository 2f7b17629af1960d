/*
 * A mutable value type that groups section and SLA data with their flags, ids and original string
 * values. Assigning it copies every field.
 */
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes
{
    public struct NodeSectionSlaStruct
    {
        public bool hasSection;
        public bool hasSla;
        public int sectionFromDevice;
        public int slaFromDevice;
        public bool canChangeSla;
        public tHdSection section;
        public tSla sla;
        public string originalSectionValue;
        public string originalSlaValue;
    }
}
