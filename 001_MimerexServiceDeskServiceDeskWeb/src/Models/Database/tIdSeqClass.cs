/*
 * Maps dbo.tIdSeqClass rows pairing liIdSeqId with a nullable liClassId; no property is marked as
 * key.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tIdSeqClass")]
    public class tIdSeqClass
    {
        public virtual Nullable<int> liClassId { get; set; }
        public virtual int liIdSeqId { get; set; }
    }
}
