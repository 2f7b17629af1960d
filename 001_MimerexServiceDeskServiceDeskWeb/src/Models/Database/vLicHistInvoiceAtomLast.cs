/*
 * Maps the dbo.vLicHist_InvoiceAtomLast view for Dapper.Contrib; both ids are nullable.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.vLicHist_InvoiceAtomLast")]
    public class vLicHistInvoiceAtomLast
    {
        public virtual int? lintLicHistId { get; set; }
        public virtual int? lintAtomId { get; set; }
    }
}
