/*
 * Holds one electronic handover message to send: item id, creation time, memo, recipient email and
 * locale, source node details, and separate person, technician and team day counts that default to
 * zero.
 */
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.ElectronicHandover
{
    public class ElectronicHandoverMessageToSendModel
    {
        public int AtomId { get; set; }

        public DateTime Created { get; set; }

        public int PersonAfterDays { get; set; } = 0;

        public int TechnicianAfterDays { get; set; } = 0;

        public int TeamAfterDays { get; set; } = 0;

        public string Memo { get; set; }

        public string PersonEmail { get; set; }

        public int SrcNodeId { get; set; }

        public int PersonLocaleId { get; set; }

        public string Id { get; set; }

        public string SrcNodeName { get; set; }
    }
}
