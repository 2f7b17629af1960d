/*
 * Maps dbo.tblAsset rows for Dapper.Contrib through the Table attribute, with columns lintAtomId
 * and txtId.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tblAsset")]
    public class Asset
    {
        public virtual int lintAtomId { get; set; }
        public virtual string txtId { get; set; }
    }
}
