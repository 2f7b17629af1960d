/*
 * Holds one translated attribute value for one locale, with an attribute key shared by all locales
 * of that attribute and a row key that also includes the locale id.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public class ImportLocaleModel
    {
        public Int32 iRecordId { get; set; }
        public String sTable { get; set; }
        public String sAttribute { get; set; }
        public String sValue { get; set; }

        public Int32 iLocaleId { get; set; }
        public string mLocalization { get; set; }

        public string AttributeKey { get { return string.Format("{0}|{1}|{2}", sTable, iRecordId, sAttribute); } }
        public string RowKey { get { return string.Format("{0}|{1}|{2}|{3}", sTable, iRecordId, sAttribute, iLocaleId); } }
    }
}
