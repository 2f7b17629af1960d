/*
 * Maps the dbo.tTimeOffKind table to a Dapper entity and adds a static read that returns all its
 * rows, ordered by iTimeOffKindId, through the connection and transaction that ConnectionScope
 * supplies.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Web;
	using Dapper;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.tTimeOffKind'</summary>
	[Table("dbo.tTimeOffKind")]
	public class tTimeOffKind
	{
		/// <summary>Database field 'dbo.tTimeOffKind.iTimeOffKindId'</summary>
		public virtual int iTimeOffKindId { get; set; }

		/// <summary>Database field 'dbo.tTimeOffKind.sTimeOffKind'</summary>
		public virtual string sTimeOffKind { get; set; }
		
		public static IEnumerable<tTimeOffKind> GetAll()
		{
			using (var scope = ConnectionScope.Get())
			{
				// Dapper's Query buffers rows by default, so the returned list is complete before
				// the scope is disposed; passing scope.Transaction keeps the read inside any open
				// transaction.
				return scope.Connection.Query<tTimeOffKind>("select * from tTimeOffKind order by iTimeOffKindId", transaction: scope.Transaction);
			}
		}
	}
}
