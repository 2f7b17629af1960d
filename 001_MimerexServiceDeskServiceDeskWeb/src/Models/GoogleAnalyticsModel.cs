using System.Configuration;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Google Analytics for the pages: the tracking id is the GATrackingID application setting
    /// (none: no tracking), read once.
    /// </summary>
    public class GoogleAnalyticsModel
    {
        private static GoogleAnalyticsModel _instance;

        private readonly string _trackingId;

        private GoogleAnalyticsModel(string trackingId)
        {
            _trackingId = string.IsNullOrWhiteSpace(trackingId) ? null : trackingId.Trim();
        }

        public static GoogleAnalyticsModel GetInstance()
        {
            return _instance ?? (_instance = new GoogleAnalyticsModel(ConfigurationManager.AppSettings["GATrackingID"]));
        }

        /// <summary>
        /// The tracking id; null without one.
        /// </summary>
        public string GetTrackingID()
        {
            return _trackingId;
        }

        /// <summary>
        /// The page script that loads gtag.js and sends the page view for the tracking id; empty
        /// without one.
        /// </summary>
        public string GetTrackingCode()
        {
            if (_trackingId == null)
                return string.Empty;
            string id = HttpUtility.JavaScriptStringEncode(_trackingId);
            return "<script async src=\"https://www.googletagmanager.com/gtag/js?id=" + HttpUtility.UrlEncode(_trackingId) + "\"></script>"
                + "<script>window.dataLayer = window.dataLayer || []; function gtag(){dataLayer.push(arguments);} gtag('js', new Date()); gtag('config', '" + id + "');</script>";
        }
    }
}
