/*
 * Declares section reads and checks. These cover approval states, the sections for an object class
 * for a person and locale, a section's script text and restricted class ids, and localized names.
 * They also cover related ticket rules outside the section subtree, solver groups and solver
 * checks for a requester, and fetching and updating one tHdSection.
 */
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface ISectionRepository
    {
        bool HasAnyApprovalState(int sectionId);

        IEnumerable<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection> GetSectionsForObjectClass(int classId, int personId, int localeId);

        string GetJavascriptForSection(int sectionId);

        IEnumerable<int> GetObjectRestrictedClassIds(int sectionId);

        IEnumerable<string> GetSectionsNames(IEnumerable<int> sectionIds, int localeId);

        IEnumerable<RelatedTicketRule> GetRelatedTicketRulesOutOfSectionSubtree(int sectionId, bool includeSubTree);

        IEnumerable<int> GetSolverGroupsForRequesterInSection(int requesterId, int sectionId);

        bool IsSolverForRequesterInSection(int solverId, int requesterId, int sectionId);

        void Update(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection sectionToUpdate);

        Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdSection GetById(int sectionId);
    }
}
