/*
 * Builds a context-help link from the configured help base URL, the current person's language
 * code, this assembly's major.minor version and a page path.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Xml.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class Help
    {
        public static string GetUrl(string relativePath)
        {
            string baseUrl = API.Common.DbProperty.ContextHelpUrl;
            string language = PersonPrincipal.CurrentPerson.Get2CharLangCode();
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string majorMinor = string.Format("{0}.{1}", version.Major, version.Minor);

            return string.Format("{0}/{1}/{2}/{3}", baseUrl, language, majorMinor, relativePath);
        }
    }
}
