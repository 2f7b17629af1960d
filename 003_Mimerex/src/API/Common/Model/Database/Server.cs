using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// A collector server of asset management: when it detects and evaluates computers (hours as
    /// fractional UTC hours, excluded days as a bit mask), how it loads the software library and
    /// detection files. The row with Default = 1 holds the values for servers that keep none.
    /// </summary>
    [Table("Server")]
    public class Server
    {
        [Key]
        public int id { get; set; }
        public string Hostname { get; set; }
        public string Desc { get; set; }
        public bool Default { get; set; }
        public bool Unknown { get; set; }
        public bool ApprovedCollector { get; set; }
        public bool? NetScanActive { get; set; }
        public DateTime? LastConnectDate { get; set; }
        public bool SchedDetActive { get; set; }
        public double? SchedDetTimeFrom { get; set; }
        public double? SchedDetTimeTo { get; set; }
        public int? SchedDetDayExc { get; set; }
        public bool SchedEvalActive { get; set; }
        public double? SchedEvalTimeFrom { get; set; }
        public double? SchedEvalTimeTo { get; set; }
        public int? SchedEvalDayExc { get; set; }
        public int DetAfterPcOffMinutes { get; set; }
        public int DetAafterErrorMinutes { get; set; }
        public int DetCntAtOnce { get; set; }
        public int DetEvalCntAtOnce { get; set; }
        public int DetBlockSleepTimeMinutes { get; set; }
        public bool SwLibDownloadLib { get; set; }
        public string SwLibLoadFromPath { get; set; }
        public int SwlibCheckNewLibDays { get; set; }
        public bool SwlibEvalAllDetAfterDownload { get; set; }
        public bool AutoLoadActive { get; set; }
        public string AutoLoadFolder { get; set; }
        public bool AutoLoadDeleteOnSucc { get; set; }
        public bool AutoloadDeleteOnFail { get; set; }
    }
}
