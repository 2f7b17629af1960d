using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// An approval schema: the ordered steps (tApprovalSchemaItem) an approval goes through.
    /// Removed schemas keep their rows (dApprovalSchemaRemoved) for the approvals that used them.
    /// </summary>
    [Table("dbo.tApprovalSchema")]
    public class tApprovalSchema
    {
        /// <summary>One row of the schema picker.</summary>
        public class SuggestApprovalSchemaModel
        {
            public int iApprovalSchemaId { get; private set; }
            public string sApprovalSchema { get; private set; }
            public string mApprovalSchemaDescription { get; private set; }

            public SuggestApprovalSchemaModel(int id, string name, string description)
            {
                iApprovalSchemaId = id;
                sApprovalSchema = name;
                mApprovalSchemaDescription = description;
            }
        }

        [Key]
        public virtual int iApprovalSchemaId { get; set; }
        public virtual string sApprovalSchema { get; set; }
        public virtual string mApprovalSchemaDescription { get; set; }
        public virtual DateTime? dApprovalSchemaCreated { get; set; }
        public virtual DateTime? dApprovalSchemaRemoved { get; set; }

        public SuggestApprovalSchemaModel GetSuggestModel()
        {
            return new SuggestApprovalSchemaModel(iApprovalSchemaId, sApprovalSchema, mApprovalSchemaDescription);
        }

        /// <summary>A new schema, not yet saved (id 0).</summary>
        public static tApprovalSchema NewSchema()
        {
            return new tApprovalSchema { iApprovalSchemaId = 0, dApprovalSchemaCreated = DateTime.UtcNow };
        }

        public static tApprovalSchema GetSchemaById(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tApprovalSchema>(id, scope.Transaction);
            }
        }

        /// <summary>The schemas not removed whose name contains the query (all when it is empty).</summary>
        public static IEnumerable<tApprovalSchema> SuggestApprovalSchema(string query)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tApprovalSchema>(@"
SELECT * FROM tApprovalSchema
WHERE dApprovalSchemaRemoved IS NULL AND (@query IS NULL OR @query = '' OR sApprovalSchema LIKE '%' + @query + '%')
ORDER BY sApprovalSchema", new { query }, scope.Transaction).ToList();
            }
        }
    }
}
