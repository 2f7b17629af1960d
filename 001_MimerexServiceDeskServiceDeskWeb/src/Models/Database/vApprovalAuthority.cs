namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System;
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.vApprovalAuthority'</summary>
	[Table("dbo.vApprovalAuthority")]
	public class vApprovalAuthority
	{
		/// <summary>Database field 'dbo.vApprovalAuthority.liApprovalAuthorityHdTicketId'</summary>
		public virtual System.Nullable<int> liApprovalAuthorityHdTicketId { get; set; }

		/// <summary>Database field 'dbo.vApprovalAuthority.liApprovalAuthorityPersonId'</summary>
		public virtual System.Nullable<int> liApprovalAuthorityPersonId { get; set; }
		
	}
}
