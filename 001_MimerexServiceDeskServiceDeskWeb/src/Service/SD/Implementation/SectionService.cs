/*
 * Wraps a section repository, checking arguments and shaping its results. Most lookups pass their
 * arguments straight through. GetSectionNames turns names into a capped display string.
 * GetNewSolverGroupIdForAssignToMe uses the current person, the ticket's requester and the
 * ticket's section to pick at most one solver group for a self-assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using DbKit = Mimerex.API.SD.Repository;
using Infrastructure = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Repository = Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Model = Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class SectionService : ISectionService
    {
        public ISectionRepository sectionRepository = new SectionRepository();

        public IEnumerable<tHdSection> GetSectionsForObjectClass(int? classId, int personId, int localeId)
        {
            // Person and locale must be positive, and they are checked before classId, so a
            // missing class with a bad id still throws. The exception message is the parameter
            // name.
            if (personId <= default(int))
            {
                throw new ArgumentException(nameof(personId));
            }

            if (localeId <= default(int))
            {
                throw new ArgumentException(nameof(localeId));
            }

            if (!classId.HasValue)
            {
                return new List<tHdSection>();
            }

            return sectionRepository
                .GetSectionsForObjectClass(classId.Value, personId, localeId);
        }

        public string GetObjectRestrictedClassIds(int sectionId)
        {
            // Ids are joined with commas and no spaces, e.g. 3, 7, 12 become "3,7,12"; no ids give
            // an empty string.
            return String.Join(",", sectionRepository.GetObjectRestrictedClassIds(sectionId));
        }

        public string GetSectionNames(IEnumerable<int> sectionIds, int localeId, int? top = null)
        {
            // Empty ids return "" without a query; a null sequence throws from Any.
            if (!sectionIds.Any())
            {
                return String.Empty;
            }

            var sectionNames = sectionRepository.GetSectionsNames(sectionIds, localeId);

            string result = String.Empty;
            // Without top the result stays empty even when names were found, so callers must pass
            // top to get any text.
            if (sectionNames.Any() && top.HasValue)
            {
                result = String.Join(", ", sectionNames.Take(top.Value));
                // E.g. names A, B, C with top 2 give "A, B, ..."; with top 3 they give "A, B, C".
                if (sectionNames.Count() > top.Value)
                {
                    result += ", ...";
                }
            }

            return result;
        }

        public IEnumerable<RelatedTicketRule> GetRelatedTicketRulesOutOfSectionSubtree(int sectionId, bool includeSubTree)
        {
            return sectionRepository.GetRelatedTicketRulesOutOfSectionSubtree(sectionId, includeSubTree);
        }

        public int? GetNewSolverGroupIdForAssignToMe(IEnumerable<int> newSolverMembershipIds, tHdTicket ticket)
        {
            // When the repository says the current person is a solver for this requester in the
            // ticket's section, no group is chosen.
            if (sectionRepository.IsSolverForRequesterInSection(Infrastructure.PersonPrincipal.CurrentPersonId,
                ticket.liHdTicketUserPersonId, ticket.liHdTicketHdSectionId))
            {
                return null;
            }
            var alternativeSolverGroupIds = sectionRepository.GetSolverGroupsForRequesterInSection(ticket.liHdTicketUserPersonId,
                ticket.liHdTicketHdSectionId);

            if (!alternativeSolverGroupIds.Any())
            {
                return null;
            }

            // Keeps memberships that are also alternative groups and stops at two matches. A group
            // is returned only when exactly one matches, e.g. memberships {4, 9} with alternatives
            // {9, 11} give 9, while alternatives {4, 9} give null.
            var ticketSolverGroups = new List<int>();
            foreach (var membershipId in newSolverMembershipIds)
            {
                if (alternativeSolverGroupIds.Contains(membershipId))
                {
                    ticketSolverGroups.Add(membershipId);
                }
                if(ticketSolverGroups.Count == 2)
                {
                    return null;
                }
            }
            if (ticketSolverGroups.Count == 1)
            {
                return ticketSolverGroups.First();
            }

            return null;
        }
    }
}
