namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System;
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.vComputerSwManager'</summary>
	[Table("dbo.vComputerSwManager")]
	public class vComputerSwManager
	{
		/// <summary>Database field 'dbo.vComputerSwManager.ComputerId'</summary>
		public virtual System.Nullable<int> ComputerId { get; set; }

		/// <summary>Database field 'dbo.vComputerSwManager.SwManagerPersonId'</summary>
		public virtual System.Nullable<int> SwManagerPersonId { get; set; }

		/// <summary>Database field 'dbo.vComputerSwManager.SwManagerSuperiorId'</summary>
		public virtual System.Nullable<int> SwManagerSuperiorId { get; set; }
		
	}
}
