using Dapper.Contrib.Extensions;
using System;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	/// <summary>
	/// Key is the explicitly assigned id, and here it is a string.
	/// </summary>
	[Table("dbo.DataPack")]
	public class DataPack
	{
		#region properties

		[ExplicitKey]
		public virtual string id { get; set; }

		public virtual DateTime InsertedDate { get; set; }

        #endregion
    }
}
