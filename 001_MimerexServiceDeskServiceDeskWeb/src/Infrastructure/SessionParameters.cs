/*
 * Reads two boolean flags from the current HTTP session, and UseOrdinaryLinks is true when either
 * flag is true. Each cast throws if its session entry is absent.
 */
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class SessionParameters
    {
        public static bool UseOrdinaryLinks { get { return UsedByOA || IsMobileDevice; } }

        public static bool UsedByOA { get { return (bool)HttpContext.Current.Session["OutlookAddin"]; } }

        public static bool IsMobileDevice { get { return (bool)HttpContext.Current.Session["MobileDevice"]; } }
    }
}
