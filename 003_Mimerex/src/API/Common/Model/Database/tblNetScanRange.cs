using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A range of IPv4 addresses (as numbers) that a collector scans every nPeriodHours.</summary>
    [Table("tblNetScanRange")]
    public class tblNetScanRange
    {
        [Key]
        public virtual int intRangeId { get; set; }
        public virtual long? intFromIP { get; set; }
        public virtual long? intToIP { get; set; }
        public virtual string txtCollector { get; set; }
        public virtual int? nPeriodHours { get; set; }
    }
}
