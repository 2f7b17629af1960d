using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// Ticket sections, their object class restrictions and the related ticket rules they carry.
    /// </summary>
    public interface ISectionService
    {
        /// <summary>
        /// Gets sections for specific class. If classId not specified all sections for objects are returned
        /// </summary>
        /// <param name="classId">Class id (optional)</param>
        IEnumerable<tHdSection> GetSectionsForObjectClass(int? classId, int personId, int localeId);

        /// <summary>
        /// Gets restricted class ids for the given section
        /// </summary>
        string GetObjectRestrictedClassIds(int sectionId);

        /// <summary>
        /// Gets section names by ids
        /// </summary>
        string GetSectionNames(IEnumerable<int> sectionIds, int localeId, int? top = null);

        /// <summary>
        /// Gets the related ticket rules out of the section subtree
        /// </summary>
        IEnumerable<RelatedTicketRule> GetRelatedTicketRulesOutOfSectionSubtree(int sectionId, bool includeSubTree);

        /// <summary>
        /// Gets new solver group id for assigning the ticket to me
        /// </summary>
        int? GetNewSolverGroupIdForAssignToMe(IEnumerable<int> newSolverMembershipIds, tHdTicket ticket);
    }
}
