namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.tSwProfileSwProfile'</summary>
	[Table("dbo.tSwProfileSwProfile")]
	public class tSwProfileSwProfile
	{
		/// <summary>Database field 'dbo.tSwProfileSwProfile.liMemberSwProfileId'</summary>
		public virtual int liMemberSwProfileId { get; set; }

		/// <summary>Database field 'dbo.tSwProfileSwProfile.liSwProfileId'</summary>
		public virtual int liSwProfileId { get; set; }
		
	}
}
