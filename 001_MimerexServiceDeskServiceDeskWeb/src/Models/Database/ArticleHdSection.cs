/*
 * Dapper.Contrib row of dbo.ArticleHdSection that links an article id to a section id, both
 * nullable, under a database-generated id key.
 */
using Dapper.Contrib.Extensions;
using System;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.ArticleHdSection")]
	public class ArticleHdSection
	{
		#region properties

		public virtual Nullable<int> ArticleId { get; set; }

        [Dapper.Contrib.Extensions.Key]
        public virtual int id { get; set; }

        public virtual Nullable<int> SectionId { get; set; }

        #endregion
    }
}
