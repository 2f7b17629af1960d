/*
 * Maps dbo.ConnectionToken rows: a token string and its non-nullable ValidTo timestamp, keyed by a
 * database-generated integer id.
 */
using Dapper.Contrib.Extensions;
using System;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.ConnectionToken")]
	public class ConnectionToken
	{
		#region properties
		[Dapper.Contrib.Extensions.Key]
        public virtual int id { get; set; }

        public virtual string Token { get; set; }

		public virtual DateTime ValidTo { get; set; }

        #endregion
    }
}
