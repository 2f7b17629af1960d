/*
 * Extends the software command state with a certification flag and a selection flag; both are
 * false unless certification is passed in.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ProductDetailComponentsHelper : SoftwareHelper
    {
        public bool IsCertifiedByMIMEREX { get; set; }
        public bool AnySelection { get; set; }
        public ProductDetailComponentsHelper() { }
        public ProductDetailComponentsHelper(bool isCertifiedByMIMEREX = false)
        {
            IsCertifiedByMIMEREX = isCertifiedByMIMEREX;
            AnySelection = false;
        }
    }
}
