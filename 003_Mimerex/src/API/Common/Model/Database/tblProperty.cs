using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A property value of an object (one row per object and kind); a relation kind keeps the related object in NodeIdValue.</summary>
    [Table("tblProperty")]
    public class tblProperty
    {
        [Key]
        public virtual int intPropertyId { get; set; }
        public virtual int lintNodeId { get; set; }
        public virtual int lintKindId { get; set; }
        public virtual string txtValue { get; set; }
        public virtual int? intNameOrder { get; set; }
        public virtual bool bolInheritable { get; set; }
        public virtual int? NodeIdValue { get; set; }
    }
}
