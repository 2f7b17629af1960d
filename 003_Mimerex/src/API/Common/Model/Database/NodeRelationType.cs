using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// A type of relation between objects, named from each end (BeginName, EndName); a
    /// non-directional type has one name. NodeRelationTypeBehaviorId: see NodeRelationTypeBehavior.
    /// </summary>
    [Table("NodeRelationType")]
    public class NodeRelationType
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string BeginName { get; set; }
        public virtual string EndName { get; set; }
        public virtual bool Directional { get; set; }
        public virtual bool Cyclic { get; set; }
        public virtual bool OneToMany { get; set; }
        public virtual bool AffectsNodeHealth { get; set; }
        public virtual int NodeRelationTypeBehaviorId { get; set; }
        public virtual string LineStyle { get; set; }
        public virtual string LineColor { get; set; }
    }
}
