namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System;
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.tSwProfileProduct'</summary>
	[Table("dbo.tSwProfileProduct")]
	public class tSwProfileProduct
	{
		/// <summary>Database field 'dbo.tSwProfileProduct.liMemberSwProfileId'</summary>
		public virtual System.Nullable<int> liMemberSwProfileId { get; set; }

		/// <summary>Database field 'dbo.tSwProfileProduct.liProductId'</summary>
		public virtual int liProductId { get; set; }

		/// <summary>Database field 'dbo.tSwProfileProduct.liSwPresenceId'</summary>
		public virtual int liSwPresenceId { get; set; }

		/// <summary>Database field 'dbo.tSwProfileProduct.liSwProfileId'</summary>
		public virtual int liSwProfileId { get; set; }
		
	}
}
