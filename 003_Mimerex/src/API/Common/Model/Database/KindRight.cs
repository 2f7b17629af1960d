using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>Right of a role to read or modify a property kind, for all classes or one class.</summary>
    [Table("KindRight")]
    public class KindRight
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int KindId { get; set; }
        public virtual int? RoleId { get; set; }
        public virtual int? ClassId { get; set; }
        public virtual bool CanRead { get; set; }
        public virtual bool? CanModify { get; set; }
    }
}
