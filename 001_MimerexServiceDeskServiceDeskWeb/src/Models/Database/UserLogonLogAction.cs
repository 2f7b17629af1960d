namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.UserLogonLogAction'</summary>
	[Table("dbo.UserLogonLogAction")]
	public class UserLogonLogAction
	{
		/// <summary>Database field 'dbo.UserLogonLogAction.Id'</summary>
		public virtual int Id { get; set; }

		/// <summary>Database field 'dbo.UserLogonLogAction.Name'</summary>
		public virtual string Name { get; set; }
		
	}
}
