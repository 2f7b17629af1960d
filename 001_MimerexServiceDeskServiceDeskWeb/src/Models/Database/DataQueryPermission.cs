/*
 * Maps dbo.DataQueryPermission rows that tie a data query to a person or a role; both ids are
 * nullable, and this type does not require exactly one of them to be set.
 */
using Dapper.Contrib.Extensions;
using System;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.DataQueryPermission")]
	public class DataQueryPermission
	{
		#region properties

		public virtual int DataQueryId { get; set; }

        [Dapper.Contrib.Extensions.Key]
        public virtual int id { get; set; }

        public virtual Nullable<int> PersonId { get; set; }

        public virtual Nullable<int> RoleId { get; set; }

        #endregion
    }
}
