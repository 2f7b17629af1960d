using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A script of a custom application; library scripts are compiled together with the others.</summary>
    [Table("Apps.Script")]
    public class Script
    {
        [Key]
        public int id { get; set; }
        public int AppId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public bool IsLibCode { get; set; }
        public bool IsCompilable { get; set; }
        public DateTime? LastChanged { get; set; }
        public string Codesign { get; set; }
        public bool Warning { get; set; }
    }
}
