namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.UserLogonLogApplication'</summary>
	[Table("dbo.UserLogonLogApplication")]
	public class UserLogonLogApplication
	{
		/// <summary>Database field 'dbo.UserLogonLogApplication.Id'</summary>
		public virtual int Id { get; set; }

		/// <summary>Database field 'dbo.UserLogonLogApplication.Name'</summary>
		public virtual string Name { get; set; }
		
	}
}
