namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System;
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.vApprovalAuthority_Custom'</summary>
	[Table("dbo.vApprovalAuthority_Custom")]
	public class vApprovalAuthorityCustom
	{
		/// <summary>Database field 'dbo.vApprovalAuthority_Custom.liHdTicketId'</summary>
		public virtual System.Nullable<int> liHdTicketId { get; set; }

		/// <summary>Database field 'dbo.vApprovalAuthority_Custom.liPersonId'</summary>
		public virtual System.Nullable<int> liPersonId { get; set; }
		
	}
}
