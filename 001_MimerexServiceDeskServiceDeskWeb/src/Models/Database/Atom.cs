/*
 * Maps dbo.tblAtom for Dapper.Contrib. intAtomId is the [Key], so Insert leaves it to the
 * database.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tblAtom")]
    public class Atom
    {
        [Key]
        public virtual int intAtomId { get; set; }
        public virtual int lintAtomKindId { get; set; }
    }
}
