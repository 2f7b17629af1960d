/*
 * Dapper.Contrib entity for dbo.tEmailSignature, holding a signature's name, plain text and HTML,
 * an optional person id and a database-generated key.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tEmailSignature")]
    public class tEmailSignature
    {
        public virtual string EmailSignatureHtml { get; set; }
        [Key]
        public virtual int iEmailSignatureId { get; set; }
        public virtual int? liEmailSignaturePersonId { get; set; }
        public virtual string mEmailSignatureText { get; set; }
        public virtual string sEmailSignature { get; set; }
    }
}
