using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A value of the value list of a property kind.</summary>
    [Table("tblKindValue")]
    public class tblKindValue
    {
        [Key]
        public virtual int intKindValueId { get; set; }
        public virtual int lintKindId { get; set; }
        public virtual string txtValue { get; set; }
    }
}
