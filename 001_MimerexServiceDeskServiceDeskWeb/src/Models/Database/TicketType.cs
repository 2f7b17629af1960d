/*
 * Maps dbo.TicketType rows and answers questions about a ticket type's columns by running SQL
 * through Dapper on the connection and transaction from ConnectionScope.Get(), so the queries join
 * whatever transaction the scope carries. The instance methods only pass this.id to the static
 * methods of the same name, so a loaded TicketType and a bare id give the same results. Dapper's
 * Query buffers by default, so each returned sequence is already read into memory when the using
 * block disposes the scope.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.API.Common.Model.Database;
using Dapper.Contrib.Extensions;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketType")]
    public class TicketType
    {
        public virtual double? BackResolveDeadlineHours { get; set; }
        public virtual int? CustomField1 { get; set; }
        public virtual string Description { get; set; }
        [Key]
        public virtual int id { get; set; }
        public virtual string _TicketType { get; set; }
        public virtual int TicketTypeBehaviorId { get; set; }
        public virtual int TicketTypeNodeHealthImpactId { get; set; }

        /// <summary>
        /// TicketTypeBehaviorId values: 1 is an ordinary process that the administrator made and
        /// edits; other numbers are system processes.
        /// </summary>
        public enum TicketTypeBehaviorEnum
        {
            DEFAULT = 1
        }

        /// <summary>
        /// With id still 0, as on a new instance, these wrappers query type 0.
        /// </summary>
        public bool HaveColumn(string tableName, string columnName)
        {
            return HaveColumn(this.id, tableName, columnName);
        }
                
        public IEnumerable<tColumn> Columns()
        {
            return Columns(this.id);
        }
        
        public IEnumerable<tColumn> AllColumns(int sectionId)
        {
            return AllColumns(this.id, sectionId);
        }

        public IEnumerable<tColumn> RequiredColumns(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId behaviorId)
        {
            return RequiredColumns(this.id, behaviorId);
        }

        #region statics
        /// <summary>
        /// True when the type has a TicketTypeColumn row whose tColumn matches the table and column
        /// names. FirstOrDefault gives 0 when nothing matches, so no rows means false; a matching
        /// row whose id were 0 would also read as false.
        /// </summary>
        public static bool HaveColumn(int id, string tableName, string columnName)
        {
            using (ScopeInfo c = ConnectionScope.Get())
            {
                return
                    c.Connection.Query<int>(@"
SELECT id 
FROM TicketTypeColumn TTC
    INNER JOIN tColumn C ON TTC.ColumnId = C.iColumnId
WHERE TicketTypeId=@typeId AND sTable=@table AND sColumn=@column",
                    new { typeId = id, table = tableName, column = columnName },
                    transaction: c.Transaction).FirstOrDefault() != 0;
            }
        }

        /// <summary>
        /// Columns linked to the type through TicketTypeColumn, plus tHdTicket.liHdTicketSlaId for
        /// every type. UNION drops duplicates, so if that SLA column is also linked it appears
        /// once. Sorted by sTable, then nOrder within a table.
        /// </summary>
        public static IEnumerable<tColumn> Columns(int id)
        {
            using (ScopeInfo c = ConnectionScope.Get())
            {
                return
                    c.Connection.Query<tColumn>(@"
SELECT C.* FROM tColumn C
	JOIN TicketTypeColumn ON TicketTypeColumn.ColumnId = C.iColumnId
WHERE TicketTypeId=@typeId
UNION
SELECT C.* FROM tColumn C
WHERE C.sTable ='tHdTicket' AND 
	( 
		C.sColumn IN ('liHdTicketSlaId')
	)
ORDER BY sTable, nOrder",
                        new { typeId = id },
                        transaction: c.Transaction);
            }
        }
        
        public static IEnumerable<tColumn> AllColumns(int typeId, int sectionId)
        {
        using (ScopeInfo scope = ConnectionScope.Get())
        {
            return
                scope.Connection.Query<tColumn>(@"
Select D.*, N.*, CL.LocalizedTitle, CL.LocalizedDescription from 
    (SELECT C.* FROM tColumn C
	    JOIN TicketTypeColumn ON TicketTypeColumn.ColumnId = C.iColumnId
     WHERE TicketTypeId=@typeId
     UNION
     SELECT C.* FROM tColumn C
     WHERE C.sTable ='tHdTicket' AND 
	( 
		C.sColumn IN ('sHdTicket','@Description','@Attachments','liHdTicketSlaId')
	)
    ) D 
    left join NewTicketFormColumn N on D.iColumnId = N.ColumnId and N.SectionId = @sectionId
    LEFT JOIN vColumnLoc CL ON CL.iColumnId = D.iColumnId
WHERE CL.Removed IS NULL AND CL.ColumnLocaleId = @localeId
Order by [Order]",
                    new { typeId = typeId, sectionId = sectionId, localeId = PersonPrincipal.CurrentPerson.LocaleId()},
                    transaction: scope.Transaction);
        }
        }

        /// <summary>
        /// Finds the type's non-removed TicketState with the given behavior, then the columns
        /// TicketStateRequiredColumn lists for it. The scalar subquery allows at most one such
        /// state per type and behavior; with none it yields NULL and the result is empty. Aliases
        /// share a number, e.g. Resolve is sent as 3. The shared Closed state has no TicketTypeId,
        /// so Closed returns nothing here. Removed columns are not filtered, unlike
        /// RequiredColumnsByStateId.
        /// </summary>
        public static IEnumerable<tColumn> RequiredColumns(int id, Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId behaviorId)
        {
            using (ScopeInfo c = ConnectionScope.Get())
            {
                return
                    c.Connection.Query<tColumn>(@"
SELECT tColumn.* 
FROM tColumn
    INNER JOIN TicketStateRequiredColumn Req ON Req.ColumnId=tColumn.iColumnId
WHERE   Req.TicketStateId=(
            SELECT id FROM TicketState 
            WHERE TicketTypeId=@type AND TicketStateBehaviorId=@behavior AND Removed IS NULL
        )
ORDER BY sTable, nOrder",
                        new { type = id, behavior = (int)behaviorId },
                        transaction: c.Transaction);
            }
        }
        
        /// <summary>
        /// Same lookup by state id directly, so it also reaches the shared Closed state; columns
        /// with Removed set are skipped.
        /// </summary>
        public static IEnumerable<tColumn> RequiredColumnsByStateId(int stateId)
        {
            using (ScopeInfo c = ConnectionScope.Get())
            {
                return
                    c.Connection.Query<tColumn>(@"
SELECT tColumn.* 
FROM tColumn
    INNER JOIN TicketStateRequiredColumn Req ON Req.ColumnId=tColumn.iColumnId
WHERE Req.TicketStateId=@stateId AND tColumn.Removed IS NULL
ORDER BY sTable, nOrder",
                        new { stateId = stateId },
                        transaction: c.Transaction);
            }
        }
        
        /// <summary>
        /// Type that the tHdSection row's TicketTypeId points to; null when the section is missing
        /// or its type id matches no TicketType.
        /// </summary>
        public static TicketType GetTicketTypeBySectionId(int sectionId)
        {
            using (ScopeInfo c = ConnectionScope.Get())
            {
                return
                    c.Connection.Query<TicketType>(@"
SELECT tt.* from tHdSection hs 
JOIN TicketType tt ON hs.TicketTypeId = tt.id
WHERE hs.iHdSectionId = @sectionId",
                        new { sectionId = sectionId },
                        transaction: c.Transaction)
                    .FirstOrDefault();
            }
        }
        #endregion
    }
}
