/*
 * Maps dbo.AssetCheckReason rows, each an id and a name; with no Key attribute, Dapper.Contrib
 * treats id as the key by its naming convention.
 */
using Dapper.Contrib.Extensions;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.AssetCheckReason")]
	public class AssetCheckReason
	{
		#region properties

		public virtual int id { get; set; }

		public virtual string Name { get; set; }

        #endregion
    }
}
