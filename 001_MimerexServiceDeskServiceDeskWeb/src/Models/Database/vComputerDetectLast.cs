namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System;
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.vComputerDetectLast'</summary>
	[Table("dbo.vComputerDetectLast")]
	public class vComputerDetectLast
	{
		/// <summary>Database field 'dbo.vComputerDetectLast.lintComputerNodeId'</summary>
		public virtual int lintComputerNodeId { get; set; }

		/// <summary>Database field 'dbo.vComputerDetectLast.lintDetectId'</summary>
		public virtual System.Nullable<int> lintDetectId { get; set; }

		/// <summary>Database field 'dbo.vComputerDetectLast.lintDetectKindId'</summary>
		public virtual int lintDetectKindId { get; set; }
		
	}
}
