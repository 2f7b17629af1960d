/*
 * Plain data holders for asset check notices: a per-locale subject and text with a default flag,
 * and receivers with an email and an optional locale id.
 */
#region Using

using System.Web;

#endregion

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AssetCheckNotificationLocale
    {
        public int iLocaleId { get; set; }
        public string Text { get; set; }
        public string Subject { get; set; }
        public bool defaultLocale { get; set; }
    }

    public class AssetCheckReceivers
    {
        public int? iPersonLocaleId { get; set; }
        public string sPersonEmail { get; set; }
    }
}
