/*
 * Turns .NET date format patterns into the pattern syntax used by the jQuery date picker, so the
 * client widget shows dates the way the server culture formats them; both public methods route
 * through one private converter.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class DateTimeFormatInfoExtensions
    {
        public static string JqueryShortDatePattern(this DateTimeFormatInfo dtfi)
        {
            return ConvertToJquery(dtfi.ShortDatePattern);
        }

        public static string JqueryLongMonthDatePattern(this DateTimeFormatInfo dtfi)
        {
            return ConvertToJquery("MMMM - yyyy");
        }

        private static string ConvertToJquery(string format)
        {
            // Order matters: single M becomes m before MMM becomes M, and MM becomes mm before
            // MMMM becomes MM, so a produced token is never converted again; e.g. "dd.MM.yyyy"
            // becomes "dd.mm.yy".
            format = Regex.Replace(format, "([^M]|^)M([^M]|$)", "$1m$2");
            format = Regex.Replace(format, "([^M]|^)MM([^M]|$)", "$1mm$2");
            format = Regex.Replace(format, "([^M]|^)MMM([^M]|$)", "$1M$2");
            format = Regex.Replace(format, "([^M]|^)MMMM([^M]|$)", "$1MM$2");
            format = Regex.Replace(format, "([^y]|^)yy([^y]|$)", "$1y$2");
            format = Regex.Replace(format, "([^y]|^)yyyy([^y]|$)", "$1yy$2");
            return format;
        }
    }
}
