/*
 * Holds the document number, free text and issue date for a print preview.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects
{
    public class PrintPreviewXmlInfo
    {
        public string DocumentNumber { get; set; }
        public string Text { get; set; }
        public DateTime IssuedDate { get; set; }
    }
}
