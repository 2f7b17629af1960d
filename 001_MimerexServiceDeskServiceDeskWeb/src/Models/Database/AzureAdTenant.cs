/*
 * Maps dbo.AzureAdTenant rows, which store an Azure AD tenant identifier as a string next to a
 * database-generated integer key.
 */
using Dapper.Contrib.Extensions;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.AzureAdTenant")]
	public class AzureAdTenant
	{
		#region properties

		public virtual string AzureTenantId { get; set; }

        [Dapper.Contrib.Extensions.Key]
        public virtual int id { get; set; }

        #endregion
    }
}
