using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// A right of a person or a role on an object and its subtree, for all classes or for one
    /// class (lintClassId).
    /// </summary>
    [Table("tblUserNodeRight")]
    public class tblUserNodeRight
    {
        [Key]
        public virtual int intUserNodeRightId { get; set; }
        public virtual int? lintNodeId { get; set; }
        public virtual int? lintClassId { get; set; }
        public virtual int? liPersonId { get; set; }
        public virtual int? liRoleId { get; set; }
        public virtual bool? bolRead { get; set; }
        public virtual bool? bolWrite { get; set; }
        public virtual bool? bolMove { get; set; }
        public virtual bool? bolDelete { get; set; }
        public virtual bool? CreateObj { get; set; }
    }
}
