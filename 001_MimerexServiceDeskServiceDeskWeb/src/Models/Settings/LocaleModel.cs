/*
 * Pairs a numeric locale id with its locale string.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public class LocaleModel
    {
        public Int32 iLocaleId { get; set; }
        public string sLocale { get; set; }
    }
}
