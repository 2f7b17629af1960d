namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.tSwPresence'</summary>
	[Table("dbo.tSwPresence")]
	public class tSwPresence
	{
		/// <summary>Database field 'dbo.tSwPresence.iSwPresenceId'</summary>
		public virtual int iSwPresenceId { get; set; }

		/// <summary>Database field 'dbo.tSwPresence.sSwPresence'</summary>
		public virtual string sSwPresence { get; set; }
		
	}
}
