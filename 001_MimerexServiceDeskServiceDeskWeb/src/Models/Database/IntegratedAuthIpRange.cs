using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A range of client addresses (IPv4 as numbers, both ends included) that sign in with
    /// integrated authentication.
    /// </summary>
    [Table("dbo.IntegratedAuthIpRange")]
    public class IntegratedAuthIpRange
    {
        [Key]
        public virtual int id { get; set; }
        public virtual long? FromIP { get; set; }
        public virtual long? ToIP { get; set; }
    }
}
