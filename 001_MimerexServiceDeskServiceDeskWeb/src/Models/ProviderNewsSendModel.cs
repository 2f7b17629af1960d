/*
 * Records a provider news item as sent and, when multitenancy is on, mails it to recipients in
 * each tenant database. Execute opens one connection per tenant and picks administrator or
 * all-user addresses through one of two queries. It then sends one message per tenant, with a link
 * that carries the current request's tenant id as providerId.
 */
using Mimerex.Global;
using Mimerex.Global.Connection;
using Dapper;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ProviderNewsSendModel
    {
        /// <summary>
        /// Any value other than Administrators selects the all-users query, including the unset 0
        /// left by the parameterless constructor.
        /// </summary>
        public RecipientsKind SendTo { get; set; }
        public int NewsId { get; set; } 
        public bool Popup { get; set; }

        public ProviderNewsSendModel()
        {
        }

        public ProviderNewsSendModel(int newsId)
        {
            NewsId = newsId;
            SendTo = RecipientsKind.Administrators;
        }

        public void Execute()
        {
            // The last-send time is stored before the multitenant check, so without multitenancy
            // the call only updates it and mails nothing.
            Database.News.UpdateLastSend(NewsId);

            if (!Multitenant.IsEnabled)
            {
                return; 
            }

            // This comes from the host of the current HTTP request, so Execute needs a live
            // request. The same id goes into the link for every tenant.
            var tenantId = Multitenant.GetCurrentTenant(HttpContext.Current.Request.Url.DnsSafeHost).Id;
            foreach (var tenant in Multitenant.AllTenants)
            {
                using (var connection = new SqlConnection(tenant.ConnectionString))
                {
                    connection.Open();
                    var emails = SendTo == RecipientsKind.Administrators ? GetAllAdministratorsEmails(connection) : GetAllUsersEmails(connection);                    
                    // A tenant with no matching address is skipped, and so is the lookup of its
                    // web app URL.
                    if (emails.Any())
                    {
                        var baseUrl = Db.GetWebAppUrl(connection, null);
                        string url = $"{baseUrl}/ProviderNews/{NewsId}?providerId={tenantId}";
                        API.SD.News.Send(NewsId, emails.ToList(), url);
                    }
                }
            }
        }

        private static IEnumerable<string> GetAllAdministratorsEmails(SqlConnection connection)
        {
            // The primary address is used when present, otherwise the secondary one. Distinct
            // keeps a person once even when they hold several roles whose RoleBehaviorId is 3.
            return connection.Query<string>(@"
                select distinct isnull(p.sPersonEmail, p.Email2) sPersonEmail
                from tRolePerson rp
                join tPerson p on rp.liRolePersonPersonId = p.iPersonId
                join tRole r on rp.liRolePersonRoleId = r.iRoleId and r.RoleBehaviorId = 3
                where p.dPersonRemoved is null 
                    and p.bPersonAccountDisabled = 0 
                    and p.bHidden = 0 
                    and p.PersonBehaviorId = 1 
                    and (p.sPersonEmail is not null or p.Email2 is not null)
                    and (p.sPersonLogin is not null or p.SamAccountName is not null)");
        }

        private static IEnumerable<string> GetAllUsersEmails(SqlConnection connection)
        {
            return connection.Query<string>(@"
                select distinct isnull(p.sPersonEmail, p.Email2) sPersonEmail
                from tPerson p
                where p.dPersonRemoved is null 
                    and p.bPersonAccountDisabled = 0 
                    and p.bHidden = 0 
                    and p.PersonBehaviorId = 1 
                    and (p.sPersonEmail is not null or p.Email2 is not null)
                    and (p.sPersonLogin is not null or p.SamAccountName is not null)");
        }

        public enum RecipientsKind
        {
            Administrators = 1,
            AllUsers = 2
        }
    }
}
