using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// An organization (company) that persons (tPerson.liAccountId) and tickets belong to; its
    /// custom columns are in tAccountCust.
    /// </summary>
    [Table("dbo.tAccount")]
    public class tAccount
    {
        [Key]
        public virtual int iAccountId { get; set; }
        public virtual string sAccount { get; set; }
        public virtual string Phone { get; set; }
        public virtual string Phone2 { get; set; }
        public virtual string Email { get; set; }
        public virtual string Email2 { get; set; }
        public virtual string Web { get; set; }
        public virtual string Fax { get; set; }
        public virtual string IdentificationNumber { get; set; }
        public virtual string TaxIdentificationNumber { get; set; }
        public virtual int? AddressId { get; set; }
        public virtual int? Address2Id { get; set; }
        public virtual DateTime? dCreated { get; set; }
        public virtual int? liCreatedPersonId { get; set; }
        public virtual DateTime? dModified { get; set; }
        public virtual int? liModifiedPersonId { get; set; }
        public virtual DateTime? dRemoved { get; set; }
        public virtual int? liRemovedPersonId { get; set; }

        /// <summary>
        /// The organization's custom columns (tAccountCust).
        /// </summary>
        [Write(false)]
        public CustomColumns CustomColumns
        {
            get { return new CustomColumns(iAccountId, "tAccountCust"); }
        }

        public static tAccount Get(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tAccount>(id, scope.Transaction);
            }
        }

        /// <summary>
        /// The id of the organization of that name that is not removed; null when there is none.
        /// </summary>
        public static int? GetId(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int?>("SELECT TOP 1 iAccountId FROM tAccount WHERE sAccount = @name AND dRemoved IS NULL ORDER BY iAccountId",
                    new { name }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// The organization's name; null for no id or an unknown one.
        /// </summary>
        public static string GetName(int? id)
        {
            if (!id.HasValue)
            {
                return null;
            }
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<string>("SELECT sAccount FROM tAccount WHERE iAccountId = @id",
                    new { id }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Organizations that are not removed and whose name contains the text, by name.
        /// </summary>
        public static IEnumerable<tAccount> Suggest(string query)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tAccount>(
                    "SELECT * FROM tAccount WHERE dRemoved IS NULL AND sAccount LIKE '%' + @query + '%' ORDER BY sAccount",
                    new { query = query ?? string.Empty }, scope.Transaction).ToList();
            }
        }

        /// <summary>
        /// The organization by id for a suggest box's value, removed or not; null when unknown.
        /// </summary>
        public static tAccount SuggestSpecific(int id)
        {
            return Get(id);
        }
    }
}
