/*
 * Works out which help-desk section and which SLA a set of nodes points to, through properties of
 * two kinds stored on those nodes. The comma-separated ids are parsed and passed to one SQL query.
 * For each kind, the query counts the distinct property values and resolves one non-empty value to
 * a section or SLA id that has not been removed, with -1 when there is none. The result also
 * reports whether the person may change the SLA and carries the loaded section and SLA.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes
{
    public class NodeSectionSla
    {
        public static NodeSectionSlaStruct GetSectionSLAFromObjects(string nodeIds, int personId)
        {
            // Parts that do not parse as long, for example "12, x,34", are skipped, giving [12,
            // 34]; a null string yields an empty list.
            var ids = new List<long>();
            foreach (var part in (nodeIds ?? string.Empty).Split(','))
            {
                long id;
                if (long.TryParse(part.Trim(), out id))
                {
                    ids.Add(id);
                }
            }

            using (var scope = ConnectionScope.Get())
            {
                // Dapper expands @nodeIds into an IN list. The outer SELECT has no FROM, so it
                // always returns exactly one row. A count of exactly 1 means all nodes agree on
                // one value, while 0, meaning no value, or 2 or more, meaning conflicting values,
                // make the flag 0.
                dynamic test = scope.Connection.Query(@"
                                SELECT SectionId,
	                                SlaId, 
	                                CASE WHEN SectionSettingsCnt = 1 THEN 1 ELSE 0 END AS hasNodeSection,
	                                CASE WHEN SlaSettingsCnt = 1 THEN 1 ELSE 0 END AS hasNodeSla
                                FROM (SELECT
                                    (select count(distinct txtValue)
	                                    from tblProperty
	                                    where lintKindId in
		                                    (select intKindId
			                                    from tblKind
			                                    where intKindCode = 142)
		                                    and lintNodeId in @nodeIds) as SectionSettingsCnt,
                                    (select count(distinct txtValue)
	                                    from tblProperty
	                                    where lintKindId in
		                                    (select intKindId
			                                    from tblKind
			                                    where intKindCode = 141)
		                                    and lintNodeId in @nodeIds) as SlaSettingsCnt,
	                                isnull((select iHdSectionId
		                                from tHdSection
		                                where sHdSection =
			                                (select top 1 txtValue
				                                from tblProperty
				                                where lintKindId in
					                                (select intKindId
						                                from tblKind
						                                where intKindCode = 142)
					                                and lintNodeId in @nodeIds
                                                    and isnull(txtValue, '') != '') and dHdSectionRemoved is null), -1) SectionId,
	                                isnull((select iSlaId
		                                from tSla
		                                where sSla =
			                                (select top 1 txtValue
				                                from tblProperty
				                                where lintKindId in
					                                (select intKindId
						                                from tblKind
						                                where intKindCode = 141)
					                                and lintNodeId in @nodeIds
                                                    and isnull(txtValue, '') != '') and dSlaRemoved is null), -1) SlaId 
                                ) S", new { nodeIds = ids }, scope.Transaction
                ).FirstOrDefault();

                // The query produces one row in every case, so this branch is reached only if no
                // row comes back at all.
                if (test == null)
                {
                    throw new CustomHttpException(HttpStatusCode.NotFound);
                }

                var hasSection = test.hasNodeSection == 1;
                var hasSla = test.hasNodeSla == 1;

                // The isnull(..., -1) in the query means a missing or removed section or SLA
                // arrives here as -1, not null.
                var sectionFromDevice = (int)test.SectionId;
                var slaFromDevice = (int)test.SlaId;

                bool editSlaForRequester = false;
                // The permission is checked only when the nodes agree on one SLA and a real
                // section id was found; otherwise canChangeSla stays false.
                if (hasSla && sectionFromDevice > 0)
                {
                    editSlaForRequester = tPerson.HaveTicketRole(personId, null, sectionFromDevice, tPerson.TicketRoles.SectionRequester);
                }

                // Section and SLA are loaded even when their id is -1; what Get returns then is
                // left to those methods.
                return new NodeSectionSlaStruct
                {
                    hasSection = hasSection,
                    hasSla = hasSla,
                    sectionFromDevice = sectionFromDevice,
                    slaFromDevice = slaFromDevice,
                    canChangeSla = editSlaForRequester,
                    section = tHdSection.Get(sectionFromDevice, false),
                    sla = tSla.Get(slaFromDevice)
                };
            }
        }

    }
}
