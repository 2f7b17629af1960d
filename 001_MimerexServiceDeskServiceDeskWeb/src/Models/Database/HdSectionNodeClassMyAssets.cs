/*
 * Maps dbo.HdSectionNodeClassMyAssets rows, which have the same shape as HdSectionNodeClass: a
 * required section id and node class id under a generated key.
 */
using Dapper.Contrib.Extensions;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.HdSectionNodeClassMyAssets")]
	public class HdSectionNodeClassMyAssets
	{
		#region properties

		public virtual int HdSectionId { get; set; }

        [Dapper.Contrib.Extensions.Key]
        public virtual int id { get; set; }

        public virtual int NodeClassId { get; set; }

        #endregion
    }
}
