/*
 * Creates SelectPdf HTML-to-PDF converters, setting the library-wide license key again on every
 * call.
 */
using SelectPdf;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class SelectPDFFactory
    {

        private static readonly string licenceKey = "SELECTPDF_LICENSE_KEY";

        public static HtmlToPdf CreateHtmlToPdf()
        {
            var htmlToPdf = new HtmlToPdf();
            GlobalProperties.LicenseKey = licenceKey;
            return htmlToPdf;
        }
    }
}
