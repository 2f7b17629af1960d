/*
 * Describes one translation of a table attribute into a locale, with a NeedsUpdate flag, and
 * builds its keys in the same formats as the import model.
 */
using Dapper;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public class LocaleChildModel
    {
        public Int32 iLocalizationId { get; set; }
        public Int32 iRecordId { get; set; }
        public string sTable { get; set; }
        public string sAttribute { get; set; }
        public Int32 iLocaleId { get; set; }
        public string mLocalization { get; set; }
       
        public bool NeedsUpdate { get; set; }

        public string AttributeKey { get { return string.Format("{0}|{1}|{2}", sTable, iRecordId, sAttribute); } }
        /// <summary>
        /// Adding iLocaleId keeps locales of one attribute apart: both share "T|5|A", but their
        /// rows end in "|1" and "|2".
        /// </summary>
        public string RowKey { get { return string.Format("{0}|{1}|{2}|{3}", sTable, iRecordId, sAttribute, iLocaleId); } }
    }
}
