/*
 * Maps dbo.tblLicHistAtom link rows for Dapper.Contrib, pairing lintLicHistId with lintAtomId.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tblLicHistAtom")]
    public class LicHistAtom
    {
        public virtual int lintLicHistId { get; set; }
        public virtual int lintAtomId { get; set; }
    }
}
