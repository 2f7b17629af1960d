/*
 * Carries one attribute text together with its list of translations, keyed as
 * table|record|attribute, and normalises the text for output.
 */
using System;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public class ExportLocaleModel
    {
        public Int32 iRecordId { get; set; }
        public String sTable { get; set; }
        public String sAttribute { get; set; }
        public String sValue { get; set; }
        public Int32 iOrder { get; set; }

        public List<LocaleChildModel> translations { get; set; }

        public string AttributeKey { get { return string.Format("{0}|{1}|{2}", sTable, iRecordId, sAttribute); } }

        public ExportLocaleModel()
        {
            sValue = string.Empty;
        }

        public string GetCleanedValue()
        {
            // Line breaks collapse to "\n" before they expand, so "a\r\nb\nc" becomes
            // "a\r\nb\r\nc" with nothing doubled; tab-space pairs are removed and U+F02D becomes
            // "-".
            return sValue.Replace("\r\n", "\n").Replace("\n", "\r\n").Replace("\t ", "").Replace('\uF02D', '-');
        }
    }
}
