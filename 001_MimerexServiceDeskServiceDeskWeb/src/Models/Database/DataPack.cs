using Dapper.Contrib.Extensions;
using System;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	/// <summary>
	/// Key comes from the id naming convention, and here it is a string.
	/// </summary>
	[Table("dbo.DataPack")]
	public class DataPack
	{
		#region properties

		public virtual string id { get; set; }

		public virtual DateTime InsertedDate { get; set; }

        #endregion
    }
}
