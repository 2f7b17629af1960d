using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A relation of a type between two objects; a removed relation keeps its RemovedDate.</summary>
    [Table("NodeRelation")]
    public class NodeRelation
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int BeginNodeId { get; set; }
        public virtual int EndNodeId { get; set; }
        public virtual int NodeRelationTypeId { get; set; }
        public virtual DateTime? CreatedDate { get; set; }
        public virtual int? CreatedByPersonId { get; set; }
        public virtual DateTime? RemovedDate { get; set; }
        public virtual int? RemovedByPersonId { get; set; }
    }
}
