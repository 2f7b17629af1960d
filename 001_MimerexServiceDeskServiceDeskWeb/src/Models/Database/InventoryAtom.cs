/*
 * Maps dbo.tblInventoryAtom link rows for Dapper.Contrib, pairing lintInventoryId with lintAtomId.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tblInventoryAtom")]
    public class InventoryAtom
    {
        public virtual int lintInventoryId { get; set; }
        public virtual int lintAtomId { get; set; }
    }
}
