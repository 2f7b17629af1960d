/*
 * Queries and updates help desk sections: which sections a person can use for an object class, a
 * section's approval states, script, restricted classes and names, and the solver rights between
 * requesters, solvers and solver groups. Each method takes its connection and transaction from
 * ConnectionScope.Get(). Update and GetById go through Dapper.Contrib by entity key, while the
 * other methods use raw SQL.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class SectionRepository : ISectionRepository
    {
        public IEnumerable<tHdSection> GetSectionsForObjectClass(int classId, int personId, int localeId)
        {
            // A section passes only if it is linked to the class, visible to the person through
            // vSlaAccess, and in the requested locale. distinct collapses the duplicates that
            // several matching access rows would produce.
            string sql = @"
                select distinct iHdSectionId, sHdSection, sHdSectionShort, mHdSectionDesc, TileColor, TileType, LibraryIconId, LocalizedSection, LocalizedSectionShort, LocalizedSectionDesc, nHdSectionOrder 
                from vHdSectionLoc
                join HdSectionNodeClassMyAssets on HdSectionId = iHdSectionId
                join vSlaAccess on liSlaAccessHdSectionId = HdSectionId
                where 
                    NodeClassId = @classId 
                    AND liSlaAccessPersonId = @personId 
                    AND iHdSectionLocaleId = @localeId
                    AND dHdSectionRemoved is null
                order by nHdSectionOrder, LocalizedSectionShort";

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tHdSection>(
                    sql,
                    new { classId, personId, localeId },
                    transaction: scope.Transaction);
            }
        }

        public bool HasAnyApprovalState(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Walks section to process to states. The result is false if the section is
                // missing, has no process, or has only removed or non-approval states.
                return scope.Connection.ExecuteScalar<bool>(
                    $@"
                    SELECT CASE WHEN EXISTS (SELECT 1  FROM tHdSection hds 
	                    JOIN TicketType tt ON hds.TicketTypeId = tt.id
	                    JOIN TicketState ts ON ts.TicketTypeId = tt.id
                    WHERE hds.iHdSectionId = @sectionId and ts.IsApprovalState = 1 and ts.Removed IS NULL) THEN 1 ELSE 0 END",
                    new { sectionId },
                    transaction: scope.Transaction);
            }
        }

        public string GetJavascriptForSection(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Returns null when the section has no FormScriptExtension row, or the first row's
                // script when several exist.
                return scope.Connection.QueryFirstOrDefault<string>(
                    $@"
                    SELECT Javascript FROM FormScriptExtension WHERE SectionId = @sectionId",
                    new { sectionId },
                    transaction: scope.Transaction);
            }
        }
        public IEnumerable<int> GetObjectRestrictedClassIds(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Returns an empty sequence when no class restriction is stored for the section.
                return scope.Connection.Query<int>(
                    "select NodeClassId from HdSectionNodeClass where HdSectionId = @sectionId",
                    new { sectionId },
                    transaction: scope.Transaction);
            }
        }

        public IEnumerable<string> GetSectionsNames(IEnumerable<int> sectionIds, int localeId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Dapper expands the in @sectionIds list into one parameter per id, and an empty
                // list matches no rows. Results are sorted by the base name sHdSection, not by the
                // localized name returned.
                return scope.Connection.Query<string>(
                    "SELECT LocalizedSection FROM vHdSectionLoc WHERE iHdSectionId in @sectionIds AND iHdSectionLocaleId = @localeId ORDER BY sHdSection",
                    new { sectionIds, localeId },
                    transaction: scope.Transaction);
            }
        }

        public IEnumerable<RelatedTicketRule> GetRelatedTicketRulesOutOfSectionSubtree(int sectionId, bool includeSubTree)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The CTE starts at the given section and, only when includeSubTree is true, adds
                // non-removed descendants level by level. The query returns rules whose template
                // sits outside that set but whose state belongs to a process used inside it. For
                // example, with section 5, child 7 using process 2, and a rule whose template is
                // in section 9 and whose state is in process 2, that rule is returned.
                return scope.Connection.Query<RelatedTicketRule>($@";with ParentSection(SectionId, TicketTypeId) AS
                        (
	                        select iHdSectionId, TicketTypeId
	                        from tHdSection
	                        where iHdSectionId = @sectionId
	                        union all
	                        select s.iHdSectionId, s.TicketTypeId
	                        from ParentSection ps
	                        join tHdSection s ON s.liHdSectionParentHdSectionId = ps.SectionId
                            where s.dHdSectionRemoved IS NULL and @includeSubTree = 1
                        )
                        select rtr.*
                        from RelatedTicketRule rtr
                        join TicketTemplate tt on tt.id = rtr.TicketTemplateId
                        join TicketState ts on ts.id = rtr.TicketStateId
                        where tt.HdSectionId not in (select ps.SectionId from ParentSection ps)
	                        and ts.TicketTypeId in (select TicketTypeId from ParentSection)",
                    new { sectionId, includeSubTree },
                    transaction: scope.Transaction);
            }
        }

        public IEnumerable<int> GetSolverGroupsForRequesterInSection(int requesterId, int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Returns the solver-group roles granted in the section to any role the requester
                // holds. Roles held only by other requesters are ignored.
                return scope.Connection.Query<int>($@"
                    select iRoleId
                    from tRole r
                    join tHdSectionRights hsr on hsr.liHdSectionRightsRoleId = r.iRoleId
                    where hsr.liHdSectionRightsHdSectionId = @sectionId and hsr.SolverGroup = 1 
                    and hsr.RequesterRoleId in (select distinct liRolePersonRoleId from tRolePerson where liRolePersonPersonId = @requesterId)
                    ",
                    new { requesterId, sectionId },
                    transaction: scope.Transaction);
            }
        }

        public bool IsSolverForRequesterInSection(int solverId, int requesterId, int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // True if a solver right in the section covers one of the requester's roles and
                // either names the solver directly, or names a role the solver holds in a row that
                // is not a solver group. With no matching row the scalar is null, which gives
                // false.
                return scope.Connection.ExecuteScalar<bool>($@"
                    SELECT TOP 1 1
                    FROM tHdSectionRights AS hsr
                    WHERE hsr.liHdSectionRightsHdSectionId = @sectionId 
                    and hsr.bHdSectionRightsSolver = 1
                    and (
		                    (
		                    hsr.RequesterRoleId in (SELECT DISTINCT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @requesterId)
		                    and hsr.liHdSectionRightsPersonId = @solverId
		                    )
	                    or 
		                    (
                            hsr.RequesterRoleId in (SELECT DISTINCT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @requesterId)
		                    and hsr.liHdSectionRightsRoleId IN (SELECT DISTINCT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @solverId)
		                    and hsr.SolverGroup is null
		                    )
	                    )
                    ",
                    new { solverId, requesterId, sectionId },
                    transaction: scope.Transaction);
            }
        }

        public void UpdateTicketNameTemplate(int sectionId, string requestNameTemplate)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Sets only the name template column. An unknown section id changes no row.
                scope.Connection.Query(
                    "update tHdSection set TicketNameTemplate = @requestNameTemplate where iHdSectionId = @sectionId",
                    new { sectionId, requestNameTemplate },
                    transaction: scope.Transaction);
            }
        }

        public void Update(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection sectionToUpdate)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Dapper.Contrib writes all mapped properties of the entity to the row identified
                // by its key, so any unset property overwrites the stored value.
                scope.Connection.Update(sectionToUpdate, scope.Transaction);
            }
        }

        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection GetById(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Loads by key through Dapper.Contrib and returns null when no section has this
                // id.
                return scope.Connection.Get<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection>(sectionId, scope.Transaction);
            }
        }
    }
}
