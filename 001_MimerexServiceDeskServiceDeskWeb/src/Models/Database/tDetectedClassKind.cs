/*
 * Dapper.Contrib entity for dbo.tDetectedClassKind, pairing a class id with a kind id.
 */
using Dapper.Contrib.Extensions;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tDetectedClassKind")]
    public class tDetectedClassKind
    {
        public virtual int liClassId { get; set; }
        public virtual int liKindId { get; set; }
    }
}
