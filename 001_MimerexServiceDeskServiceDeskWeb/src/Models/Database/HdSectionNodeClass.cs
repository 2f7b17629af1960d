/*
 * Maps dbo.HdSectionNodeClass rows that link a section to a node class, both required, under a
 * database-generated id key.
 */
using Dapper.Contrib.Extensions;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.HdSectionNodeClass")]
	public class HdSectionNodeClass
	{
		#region properties

		public virtual int HdSectionId { get; set; }

        [Dapper.Contrib.Extensions.Key]
        public virtual int id { get; set; }

        public virtual int NodeClassId { get; set; }

        #endregion
    }
}
