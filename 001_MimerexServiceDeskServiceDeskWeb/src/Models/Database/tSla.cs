/*
 * Maps rows of the tSla table and of the localized view vSlaLoc onto an SLA entity through Dapper,
 * and gathers static helpers that read, suggest, pick, save, remove and recover SLAs. Most static
 * methods open a scope with ConnectionScope.Get and run their SQL on that scope's connection and
 * transaction. CreateOrUpdate writes the row, then either recalculates ticket deadlines through
 * UpdateDeadlines when editing or adds starter alert rules through CreateDefaultRule when
 * inserting, flags changed texts for re-translation and saves custom column values. The nested
 * SLADeadlines computes reaction and resolution times counted from now for display, and is cached
 * behind Deadlines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Text;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Dapper.Contrib maps this class to dbo.tSla for Insert, Update and Get; properties marked
    /// Ignore are left out of those statements, and Key marks iSlaId as the row key.
    /// </summary>
    [Table("dbo.tSla")]
    public class tSla
    {
        /// <summary>
        /// Null means the SLA is active. RemoveOrRecover sets this to the UTC time of removal or
        /// clears it, and GetLowest and SuggestAllAsync skip rows where it is set.
        /// </summary>
        public virtual DateTime? dSlaRemoved { get; set; }

        [Key]
        public virtual int iSlaId { get; set; }

        /// <summary>
        /// Passed to dbo.fDeadline whenever deadlines are computed; when null, SLADeadlines leaves
        /// OpeningHours null.
        /// </summary>
        public virtual int? liOpeningHoursId { get; set; }

        public virtual string mSlaDesc { get; set; }

        public virtual string mSlaNotes { get; set; }

        /// <summary>
        /// Null means no resolution deadline; both HasDeadline overloads and SLADeadlines test this
        /// value for null.
        /// </summary>
        public virtual double? nSlaDeadlineHours { get; set; }

        public virtual double? nSlaQuality { get; set; }

        /// <summary>
        /// Null means no first-reaction deadline; SLADeadlines then leaves FirstReaction null and
        /// ToString prints the no-deadline text.
        /// </summary>
        public virtual double? nSlaReactionHours { get; set; }

        public virtual bool Pause { get; set; }

        public virtual string sSla { get; set; }

        public virtual string sSlaContract { get; set; }

        /// <summary>
        /// Backing cache for Deadlines, built on first read rather than when the row is loaded.
        /// </summary>
        private SLADeadlines _Deadlines;
        #region [View properties]

        /// <summary>
        /// The private setter means only Dapper fills this, from a column of the same name;
        /// SuggestAllAsync supplies it by aliasing sSla.
        /// </summary>
        [Ignore]
        public string LocalizedSla { get; private set; }

        /// <summary>
        /// Filled the same way as LocalizedSla; SuggestAllAsync aliases mDlaDesc-free base column
        /// mSlaDesc to it.
        /// </summary>
        [Ignore]
        public string LocalizedSlaDesc { get; private set; }

        /// <summary>
        /// ScriptIgnore keeps this out of JavaScriptSerializer output, so serializing an SLA does
        /// not run the database query behind it.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        [Ignore]
        public SLADeadlines Deadlines
        {
            get
            {
                // Only the id is compared, so the object is rebuilt when the SLA id changes but
                // keeps its first computed times while the id stays the same.
                if (_Deadlines == null || _Deadlines._SlaId != iSlaId)
                {
                    _Deadlines = new SLADeadlines(this);
                }
                return (_Deadlines);
            }
        }

        [System.Web.Script.Serialization.ScriptIgnore]
        [Ignore]
        public string DetailDescription
        {
            get
            {
                var str = new StringBuilder();

                // Reading Deadlines here may open a scope and query the database if the cache is
                // empty or stale.
                str.AppendLine(Deadlines.ToString());
                str.AppendLine();
                str.AppendLine(Resources.Localization.SLADescription + ": ");
                // Null when the object came from a query that did not supply LocalizedSlaDesc, in
                // which case an empty line is written.
                str.AppendLine(LocalizedSlaDesc);
                return (str.ToString());
            }
        }
        
        #endregion

        /// <summary>
        /// Checks only the in-memory value, with no database access.
        /// </summary>
        public bool HasDeadline()
        {
            return this.nSlaDeadlineHours != null;
        }

        /// <summary>
        /// Reads the stored value instead; returns false both when no row has this id and when its
        /// deadline hours are null.
        /// </summary>
        public static bool HasDeadline(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                const string query = @"select nSlaDeadlineHours from tSla where iSlaId = @SlaId";
                var result = scope.Connection.Query(query, new { SlaId = id }, transaction: scope.Transaction).FirstOrDefault();

                return result != null && result.nSlaDeadlineHours != null;
            }
        }

        /// <summary>
        /// Forwards to the static overload, which reloads the row by id before updating its custom
        /// values.
        /// </summary>
        public void SaveCustomColumns(IEnumerable<ColumnValueWithCustom> values)
        {
            SaveCustomColumns(this.iSlaId, values);
        }

        /// <summary>
        /// A new CustomColumns object is built on every access, bound to this id and the tSlaCust
        /// table; nothing is cached.
        /// </summary>
        [Ignore]
        public CustomColumns CustomColumns => new CustomColumns(this.iSlaId, "tSlaCust");

        /// <summary>
        /// Uses this instance's current id directly, without reloading the row.
        /// </summary>
        public void SaveCustomColumns(IEnumerable<ColumnValue> values)
        {
            CustomColumns.UpdateValues(values);
        }

        public SuggestSlaModel GetSuggestModel()
        {
            // Passes the localized texts, so the result carries nulls when the object was read
            // from plain tSla without aliases.
            return new SuggestSlaModel(this.iSlaId, this.LocalizedSla, this.LocalizedSlaDesc);
        }

        public override string ToString()
        {
            // Returns the base name, not the localized one.
            return this.sSla;
        }

        #region [Statics]

        /// <summary>
        /// Localized for the current person's locale; returns null when the SLA has no row for that
        /// locale in vSlaLoc.
        /// </summary>
        public static tSla Get(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                const string query = @"
                SELECT *
                FROM vSlaLoc
                WHERE iSlaId = @Id AND SlaLocaleId = @iLocaleId";

                return scope.Connection.Query<tSla>(query, new { Id = id, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }, transaction: scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the active SLA with the smallest id, or null when every SLA is removed.
        /// </summary>
        public static tSla GetLowest()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                const string query = @"
                SELECT TOP 1 * 
                FROM tSla 
                WHERE dSlaRemoved IS NULL
                ORDER BY iSlaId ASC";

                return scope.Connection.Query<tSla>(query, new { }, transaction: scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Reads the base row whatever its removal state or locale, which lets callers find SLAs
        /// that lack a translation.
        /// </summary>
        public static tSla GetWithoutLoc(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                const string query = @"
                SELECT *
                FROM tSla
                WHERE iSlaId = @Id";

                return scope.Connection.Query<tSla>(query, new { Id = id }, transaction: scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Same query as Get(int) but with a caller-chosen locale id, as SlaCalculator uses.
        /// </summary>
        public static tSla Get(int id, int lcid)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                const string query = @"
                SELECT *
                FROM vSlaLoc
                WHERE iSlaId = @Id AND SlaLocaleId = @iLocaleId";

                return scope.Connection.Query<tSla>(query, new { Id = id, iLocaleId = lcid }, transaction: scope.Transaction).FirstOrDefault();
            }
        }

        public static void SaveCustomColumns(int id, IEnumerable<ColumnValue> values)
        {
            // Reads the base row, so a missing translation in the current locale does not matter.
            var model = tSla.GetWithoutLoc(id);
            // The id must exist in tSla; otherwise model is null and this line throws
            // NullReferenceException.
            model.CustomColumns.UpdateValues(values);
        }

        /// <summary>
        /// Returns SLAs that personId or includeRequesterId may access, in the current locale. A
        /// null query returns every such SLA; otherwise the name is matched as a substring, case-
        /// and accent-insensitively through the collation, so "reseau" also finds "Réseau". A null
        /// includeRequesterId compares to NULL, which matches nothing, leaving only personId's
        /// SLAs.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<tSla>> SuggestAsync(int personId, string query, int? includeRequesterId, System.Threading.CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                const string sqlQuery = @"
                    SELECT vSlaLoc.* 
                    FROM vSlaLoc
                        INNER JOIN vSlaAccess ON liSlaAccessSlaId=iSlaId
                    WHERE SlaLocaleId = @iLocaleId 
                        AND (liSlaAccessPersonId=@person OR liSlaAccessPersonId=@include)
                        AND (@query IS NULL OR sSla like '%' + @query + '%' COLLATE Latin1_General_CI_AI)
                    ";

                // Buffered makes Dapper load all rows into a list before the using block disposes
                // the scope, so the caller can enumerate the result without an open connection.
                return await scope.Connection.QueryAsync<tSla>(new CommandDefinition(sqlQuery, new { person = personId, include = includeRequesterId, query, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }, transaction: scope.Transaction, commandTimeout: null, commandType: null, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            }
        }

        public static async System.Threading.Tasks.Task<IEnumerable<tSla>> SuggestAllAsync(string ids, string query, System.Threading.CancellationToken cancellationToken)
        {
            var slaIds = ids.ToIntList(',');
            using (var scope = ConnectionScope.Get())
            {
                // Aliasing the base columns to LocalizedSla and LocalizedSlaDesc fills the view
                // properties, so GetSuggestModel works on these rows without the localized view.
                const string sqlQuery = @"
select *, sSla as LocalizedSla, mSlaDesc as LocalizedSlaDesc from tSla
where dSlaRemoved is null and iSlaId not in @slaIds
and (@query IS NULL OR sSla like '%' + @query + '%' COLLATE Latin1_General_CI_AI)
order by LocalizedSla";

                return await scope.Connection.QueryAsync<tSla>(new CommandDefinition(sqlQuery, new { slaIds, query }, transaction: scope.Transaction, commandTimeout: null, commandType: null, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            }
        }

        public static async System.Threading.Tasks.Task<IEnumerable<tSla>> SuggestPersonSectionAsync(int? personId, int sectionId, string query, System.Threading.CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                // With a person, only that person's access rows in the section count.
                if (personId.HasValue)
                {
                    const string getSlaForPersonOnSectionQuery = @"
                        SELECT vSlaLoc.* 
                        FROM vSlaLoc
	                        INNER JOIN vSlaAccess ON liSlaAccessSlaId=iSlaId 
                        WHERE SlaLocaleId = @iLocaleId 
                            AND liSlaAccessPersonId=@person AND liSlaAccessHdSectionId = @section
	                        AND (@query IS NULL OR sSla LIKE '%' + @query + '%' COLLATE Latin1_General_CI_AI)
                        ";

                    return await scope.Connection.QueryAsync<tSla>(new CommandDefinition(getSlaForPersonOnSectionQuery, new { person = personId.Value, section = sectionId, query, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }, transaction: scope.Transaction, commandTimeout: null, commandType: null, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
                }

                // Without a person, any access row for the section counts; DISTINCT collapses the
                // duplicate SLA rows that several persons with access would otherwise produce.
                const string getSlaOnSectionQuery = @"
                        SELECT DISTINCT vSlaLoc.* 
                        FROM vSlaLoc
	                        INNER JOIN vSlaAccess ON liSlaAccessSlaId=iSlaId 
                        WHERE SlaLocaleId = @iLocaleId 
                            AND liSlaAccessHdSectionId = @section
	                        AND (@query IS NULL OR sSla LIKE '%' + @query + '%' COLLATE Latin1_General_CI_AI)
                        ";

                return await scope.Connection.QueryAsync<tSla>(new CommandDefinition(getSlaOnSectionQuery, new { section = sectionId, query, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }, transaction: scope.Transaction, commandTimeout: null, commandType: null, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
            }
        }

        /// <summary>
        /// The UNION yields up to two rows: priority 1 is the current SLA when the person still has
        /// access to it in this section, priority 2 is the SLA picked by dbo.DefaultSlaId. Ordering
        /// by priority and taking the first row keeps the current SLA when it remains valid.
        /// Returns null when both branches are empty.
        /// </summary>
        public static tSla GetDefaultSla(int personId, int sectionId, int currentSlaId)
        {
            using (var scope = ConnectionScope.Get())
            {
                const string query = @"
                    SELECT *
                    FROM
                    (
	                    SELECT S.*, 1 AS [priority]
	                    FROM vSlaAccess SA
							INNER JOIN tSla S ON S.iSlaId = SA.liSlaAccessSlaId
	                    WHERE SA.liSlaAccessSlaId = @currentSla 
                            AND SA.liSlaAccessPersonId = @person AND SA.liSlaAccessHdSectionId = @section

	                    UNION
 
	                    SELECT s.*, 2 as [priority] 
                        from tSla s 
                        where iSlaId=dbo.DefaultSlaId(@section, @person)
                    ) AUX
                    ORDER BY [priority]
                    ";

                return scope.Connection.Query<tSla>(query, new { person = personId, section = sectionId, currentSla = currentSlaId }, transaction: scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Asks dbo.fnGetSlaByImpactUrgency for an SLA id from the impact and urgency values,
        /// section and person.
        /// </summary>
        public static tSla SlaCalculator(int personId, int sectionId, int impactColumnValueId, int urgencyColumnValueId)
        {
            int slaId = 0;
            using (var scope = ConnectionScope.Get())
            {
                const string sqlFunction = "select dbo.fnGetSlaByImpactUrgency(@impactColumnValueId, @urgencyColumnValueId, @sectionId, @personId)";
                // The "as int?" cast turns a DBNull or non-int result into null, and then into 0.
                slaId = (scope.Connection.ExecuteScalar(sqlFunction, new
                {
                    impactColumnValueId = impactColumnValueId,
                    urgencyColumnValueId = urgencyColumnValueId,
                    sectionId = sectionId,
                    personId = personId
                }, transaction: scope.Transaction) as int?) ?? 0;
            }

            // For example, a NULL function result gives slaId 0, Get finds no row and the default
            // SLA is used; the fallback also applies when the chosen SLA has no row in the current
            // locale. Passing 0 as currentSlaId means GetDefaultSla's priority-1 branch matches
            // only an access row for SLA id 0.
            return Get(slaId, PersonPrincipal.CurrentPerson.LocaleId()) ?? GetDefaultSla(personId, sectionId, 0);
        }

        /// <summary>
        /// Returns true when a column named Impact or Urgency is on the section's new-ticket form
        /// or on the columns of the section's ticket type. If either named column does not exist,
        /// its variable is NULL, and IN then matches only the other.
        /// </summary>
        public static bool IsImpactOrUrgencyOn(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                const string sqlCheckImpactOrUrgency = @"
declare @ImpactId int = (SELECT iColumnId FROM tColumn WHERE sColumn = 'Impact')
declare @UrgencyId int = (SELECT iColumnId FROM tColumn WHERE sColumn = 'Urgency')

select id from NewTicketFormColumn where SectionId = @sectionId and ColumnId IN (@ImpactId, @UrgencyId)
union
select id from TicketTypeColumn where TicketTypeId = (SELECT TOP 1 TicketTypeId FROM tHdSection WHERE iHdSectionId = @sectionId)
	AND ColumnId IN (@ImpactId, @UrgencyId)
                    ";

                return scope.Connection.Query(sqlCheckImpactOrUrgency, new
                {
                    sectionId
                }, transaction: scope.Transaction).FirstOrDefault() != null;
            }
        }

        /// <summary>
        /// A nonzero iSlaId means an edit and zero means a new SLA.
        /// </summary>
        public static bool CreateOrUpdate(SlaEditModel model)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (model.iSlaId != 0)
                {
                    // The old row must be read before Update runs; otherwise UpdateDeadlines would
                    // compare the new values with themselves and never recompute ticket deadlines.
                    tSla previousValue = GetWithoutLoc(model.iSlaId);
                    scope.Connection.Update((tSla)model, transaction: scope.Transaction);
                    UpdateDeadlines(scope, previousValue, model);
                }
                else
                {
                    scope.Connection.Insert((tSla)model, transaction: scope.Transaction);
                    // CreateDefaultRule needs model.iSlaId to hold the new row's id at this point.
                    CreateDefaultRule(model.iSlaId);
                }


                // A changed text marks the stored translations of that attribute as needing an
                // update; untouched texts keep their translations.
                if (model.sSlaOld != model.sSla)
                {
                    scope.Connection.Execute("UPDATE tLocalization SET NeedsUpdate = 1 WHERE (sTable = 'tSla' AND sAttribute = 'sSla' and iRecordId= @slaId)", new { slaId = model.iSlaId }, transaction: scope.Transaction);
                }
                if (model.mSlaDescOld != model.mSlaDesc)
                {
                    scope.Connection.Execute("UPDATE tLocalization SET NeedsUpdate = 1 WHERE (sTable = 'tSla' AND sAttribute = 'mSlaDesc' and iRecordId= @slaId)", new { slaId = model.iSlaId }, transaction: scope.Transaction);
                }

                // For a new SLA the custom columns have no id yet, so they are bound to the new
                // SLA's id before their values are saved.
                if (model.customCols.Id == 0)
                {
                    model.customCols.Id = model.iSlaId;
                }

                model.customCols.UpdateValues();

                // The only return value is true; failures surface as exceptions from the calls
                // above.
                return true;
            }
        }

        /// <summary>
        /// Only changes to the two hour values trigger recomputation. Each changed value has that
        /// deadline recalculated for every ticket on this SLA from its creation time dHdTicket. For
        /// example, reaction hours changed from 4 to 2 set FirstReactionDeadline to
        /// dbo.fDeadline(opening hours, creation time, 2) for those tickets.
        /// </summary>
        private static void UpdateDeadlines(ScopeInfo scope, tSla previousValue, SlaEditModel model)
        {
            var update = false;
            if (model.nSlaReactionHours != previousValue.nSlaReactionHours)
            {
                update = true;
                scope.Connection.Execute("UPDATE tHdTicket SET FirstReactionDeadline = dbo.fDeadline(@openingHoursId, dHdTicket, @hours) WHERE liHdTicketSlaId = @slaId", new
                {
                    openingHoursId = model.liOpeningHoursId,
                    hours = model.nSlaReactionHours,
                    slaId = model.iSlaId
                }, transaction: scope.Transaction, commandTimeout: null, commandType: null);
            }
            if (model.nSlaDeadlineHours != previousValue.nSlaDeadlineHours)
            {
                update = true;
                scope.Connection.Execute("UPDATE tHdTicket SET dHdTicketDeadline = dbo.fDeadline(@openingHoursId, dHdTicket, @hours) WHERE liHdTicketSlaId = @slaId", new
                {
                    openingHoursId = model.liOpeningHoursId,
                    hours = model.nSlaDeadlineHours,
                    slaId = model.iSlaId
                }, transaction: scope.Transaction, commandTimeout: null, commandType: null);
            }
            // Nothing changed, so the per-ticket batch below is skipped.
            if (!update) return;

            // The batch puts this SLA's ticket ids in a temp table and calls
            // spUpdateSlaPausedHours for each ticket, one per loop pass, until none is left
            // unprocessed. It then sets NextActionDeadline to the first-reaction deadline while a
            // reaction is pending on an unresolved ticket, else to the resolution deadline while
            // unresolved, else to null. OriginalDeadline is filled only where it is still empty.
            const string sqlUpdateSLAPause = @"
                CREATE TABLE #ticketsToUpdate (id int PRIMARY KEY, processed int)

                INSERT INTO #ticketsToUpdate
                    SELECT iHdTicketId, 0 FROM tHdTicket WHERE liHdTicketSlaId = @slaId

                WHILE (EXISTS(SELECT 1 FROM #ticketsToUpdate WHERE processed = 0))
                BEGIN

	                DECLARE @id int;
	                SELECT @id = id FROM #ticketsToUpdate WHERE processed = 0

	                EXEC spUpdateSlaPausedHours @id
	                UPDATE #ticketsToUpdate SET processed = 1 WHERE id = @id
                END

                DROP TABLE #ticketsToUpdate

                UPDATE t
                SET [NextActionDeadline] =
                (
	                CASE
		                WHEN (s.nSlaReactionHours IS NOT NULL) AND (t.FirstReactionActId IS NULL) AND (t.dHdTicketResolved IS NULL) THEN t.FirstReactionDeadline
		                WHEN (dHdTicketDeadline IS NOT NULL) AND (dHdTicketResolved IS NULL) THEN dHdTicketDeadline
		                ELSE NULL
	                END
                ),
                [OriginalDeadline] = CASE
                    WHEN [OriginalDeadline] IS NOT NULL THEN [OriginalDeadline]
                    ELSE dHdTicketDeadline
                END
                FROM tHdTicket AS t
                INNER JOIN tSla AS s ON s.iSlaId = t.liHdTicketSlaId
                WHERE t.liHdTicketSlaId = @slaId";


            // The 300-second timeout allows for the loop that calls a stored procedure once per
            // ticket.
            scope.Connection.Execute(sqlUpdateSLAPause, new { slaId = model.iSlaId }, transaction: scope.Transaction, commandTimeout: 300, commandType: null);

            if (model.nSlaReactionHours != previousValue.nSlaReactionHours)
            {
                // Runs only after a reaction-hours change, and after the batch above; the call
                // passes no SLA id.
                scope.Connection.Execute("spUpdateTicketHoursToCurrentTarget", new { updateReactionTimes = 1 }, transaction: scope.Transaction, commandTimeout: null, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// ids is a comma-separated list; an empty list returns before any SQL runs. For ids "4,5",
        /// removeSla true and modelSlaId 2, tickets and rights on SLAs 4 and 5 move to SLA 2, then
        /// 4 and 5 are stamped as removed at the current UTC time. With removeSla false the stamp
        /// is cleared, which recovers them.
        /// </summary>
        public static void RemoveOrRecover(string ids, bool removeSla, int modelSlaId)
        {
            var slaIds = ids.ToIntList(',');
            if (slaIds.Count() == 0) return;

            using (var scope = ConnectionScope.Get())
            {
                // A positive target makes the reassignment run before the SLAs change state; with
                // 0 or less, tickets and rights stay where they are.
                if (modelSlaId > 0)
                {
                    scope.Connection.Execute("UPDATE tHdTicket SET liHdTicketSlaId = @target WHERE liHdTicketSlaId IN @slaIds", new { target = modelSlaId, slaIds }, transaction: scope.Transaction, commandTimeout: null, commandType: null);
                    scope.Connection.Execute("UPDATE tSlaRights SET liSlaRightsSlaId = @target WHERE liSlaRightsSlaId IN @slaIds", new { target = modelSlaId, slaIds }, transaction: scope.Transaction, commandTimeout: null, commandType: null);
                }
                scope.Connection.Execute("UPDATE tSla SET dSlaRemoved = (CASE WHEN @remove = 1 THEN GETUTCDATE() ELSE NULL END) WHERE iSlaId IN @slaIds", new { remove = removeSla, slaIds }, transaction: scope.Transaction, commandTimeout: null, commandType: null);
            }
        }

        /// <summary>
        /// Works through the rows that refer to the rules first: alerts are detached and receivers
        /// deleted before the rules themselves, so no remaining row points at a deleted rule.
        /// </summary>
        public static void RemoveRule(string ids)
        {
            var ruleIds = ids.ToIntList(',');
            if (ruleIds.Count() == 0) return;

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("update tSlaAlert set liSlaAlertRuleId = null where liSlaAlertRuleId in @ruleIds", new { ruleIds }, transaction: scope.Transaction, commandTimeout: null, commandType: null);
                scope.Connection.Execute("delete from SlaAlertRuleReceiver where SlaAlertRuleId in @ruleIds", new { ruleIds }, transaction: scope.Transaction);
                scope.Connection.Execute("delete from tSlaAlertRule where id in @ruleIds", new { ruleIds }, transaction: scope.Transaction, commandTimeout: null, commandType: null);
            }
        }

        /// <summary>
        /// Inserts six alert rules for the new SLA, two for each of the resolution deadline, first
        /// reaction and internal target: one at 0 hours with severity id 1 and one at 8 hours with
        /// severity id 3, with e-mail sending off.
        /// </summary>
        public static void CreateDefaultRule(int slaId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(@"INSERT INTO tSlaAlertRule (liSlaId, fDeadlineExpireHours, TicketAlertSeverityId, SendByEmail)
VALUES(@slaId, 0, 1, 0), (@slaId, 8, 3, 0)", new
                {
                    slaId
                }, transaction: scope.Transaction);

                scope.Connection.Execute(@"INSERT INTO tSlaAlertRule (liSlaId, FirstReactionExpireHours, TicketAlertSeverityId, SendByEmail)
VALUES(@slaId, 0, 1, 0), (@slaId, 8, 3, 0)", new
                {
                    slaId
                }, transaction: scope.Transaction);

                scope.Connection.Execute(@"INSERT INTO tSlaAlertRule (liSlaId, InternalTargetExpireHours, TicketAlertSeverityId, SendByEmail)
VALUES(@slaId, 0, 1, 0), (@slaId, 8, 3, 0)", new
                {
                    slaId
                }, transaction: scope.Transaction);
            }
        }
        #endregion
        /// <summary>
        /// A snapshot taken when it is built: the times are counted from the current UTC time at
        /// that moment and are not refreshed later.
        /// </summary>
        public class SLADeadlines
        {
            internal int _SlaId;

            public DateTime? FirstReaction { get; private set; }
            public DateTime? DeadlineTill { get; private set; }
            public bool SlaPause { get; private set; }
            public double? ReactionHours { get; private set; }
            public double? DeadlineHours { get; private set; }
            public tOpeningHours OpeningHours { get; private set; }

            /// <summary>
            /// The dates come from the stored row read by id, while the null checks and the hour
            /// values come from the passed object, so unsaved hour changes show in ReactionHours
            /// and DeadlineHours but not in the computed dates.
            /// </summary>
            public SLADeadlines(tSla SLA)
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    const string query = @"
                        SELECT dbo.fDeadline(tSla.liOpeningHoursId, GETUTCDATE(), tSla.nSlaReactionHours) AS dtReaction,
							dbo.fDeadline(tSla.liOpeningHoursId, GETUTCDATE(), tSla.nSlaDeadlineHours) AS dtDeadline
						FROM tSla WHERE iSlaId = @SlaId";

                    var aux = scope.Connection.Query(query, new { SlaId = SLA.iSlaId }, transaction: scope.Transaction).FirstOrDefault();
                    // A missing deadline yields null instead of a date; an existing one is
                    // converted from UTC to the user's local time with ToUserLocal.
                    this.FirstReaction = SLA.nSlaReactionHours.HasValue ? (DateTime?)((DateTime)aux.dtReaction).ToUserLocal() : (DateTime?)null;
                    this.DeadlineTill = SLA.nSlaDeadlineHours.HasValue ? (DateTime?)((DateTime)aux.dtDeadline).ToUserLocal() : (DateTime?)null;

                    this.SlaPause = SLA.Pause;
                    this._SlaId = SLA.iSlaId;
                    this.ReactionHours = SLA.nSlaReactionHours;
                    this.DeadlineHours = SLA.nSlaDeadlineHours;
                    // Loads the opening hours row by key through Dapper.Contrib only when the SLA
                    // references one.
                    this.OpeningHours = SLA.liOpeningHoursId.HasValue ? scope.Connection.Get<tOpeningHours>(id: SLA.liOpeningHoursId, transaction: scope.Transaction) : null;
                }
            }

            /// <summary>
            /// Writes an optional opening-hours line, then a reaction line and a deadline line.
            /// With ReactionHours 4 the reaction line is the ReactionHours label, ": 4 " and the
            /// HoursFromTicketCreation text; a null value prints the NoDeadline text instead. The
            /// deadline line gets no trailing line break here, and DetailDescription adds one.
            /// </summary>
            public override string ToString()
            {
                var str = new StringBuilder();

                if (OpeningHours != null)
                {
                    str.AppendLine(Resources.Localization.OpeningHours + ": " + OpeningHours.sOpeningHours);
                }

                str.Append(Resources.Localization.ReactionHours + ": ");
                if (this.ReactionHours.HasValue)
                {
                    str.Append(this.ReactionHours);
                    str.Append(" ");
                    str.Append(Resources.Localization.HoursFromTicketCreation);
                }
                else
                {
                    str.Append(Resources.Localization.NoDeadline);
                }
                str.AppendLine();

                str.Append(Resources.Localization.DeadlineHours + ": ");
                if (this.DeadlineHours.HasValue)
                {
                    str.Append(this.DeadlineHours);
                    str.Append(" ");
                    str.Append(Resources.Localization.HoursFromTicketCreation);
                }
                else
                {
                    str.Append(Resources.Localization.NoDeadline);
                }
                return (str.ToString());
            }
        }
    }
}
