/*
 * Maps a relation-type behavior row by id and name. The nested Types enum sets its four values to
 * 1 through 4 explicitly.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.NodeRelationTypeBehavior")]
    public class NodeRelationTypeBehavior
	{
        public enum Types
        {
            Custom = 1,
            RelatesTo = 2,
            IsUsedBy_Uses = 3,
            IsTheParentOf_IsTheChildOf = 4
		}
		
		[Key]
		public virtual int id { get; set; }

		public virtual string Name { get; set; }
    }
}
