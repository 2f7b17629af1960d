namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	using System;
	using System.Web;
	using Dapper.Contrib.Extensions;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;


	/// <summary>Database object 'dbo.tWorkLoad'</summary>
	[Table("dbo.tWorkLoad")]
	public class tWorkLoad
	{
		/// <summary>Database field 'dbo.tWorkLoad.dEnd'</summary>
		public virtual System.Nullable<System.DateTime> dEnd { get; set; }

		/// <summary>Database field 'dbo.tWorkLoad.dStart'</summary>
		public virtual System.DateTime dStart { get; set; }

		/// <summary>Database field 'dbo.tWorkLoad.iWorkHoursPerDay'</summary>
		public virtual double iWorkHoursPerDay { get; set; }

		/// <summary>Database field 'dbo.tWorkLoad.iWorkLoadId'</summary>
		[Key]
		public virtual int iWorkLoadId { get; set; }

		/// <summary>Database field 'dbo.tWorkLoad.liPersonId'</summary>
		public virtual int liPersonId { get; set; }
		
	}
}
