/*
 * Wraps SLA rights grids for a person, a role or a help desk section, keeping the owning id and
 * resolving a display name on each read. The two-argument constructor stores the id in PersonId or
 * RoleId depending on the flag and zeroes the other, and Name relies on that split.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System.ComponentModel.DataAnnotations;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    public class SlasRightsModel
    {
        public SlasRightsGrid grid;
        public int PersonId { get; set; }
        public int RoleId { get; set; }
        /// <summary>
        /// A RoleId of zero selects the person lookup, so the default constructor, which leaves
        /// both ids zero, resolves through tPerson with id 0.
        /// </summary>
        public string Name => RoleId == 0 ? tPerson.Get(PersonId).sPerson : tRole.SuggestOne(RoleId).DisplayLine1;

        public SlasRightsModel()
        {
            grid = new SlasRightsGrid();
        }

        public SlasRightsModel(int id, bool isPerson)
        {
            grid = new SlasRightsGrid(id,isPerson);
            // For an id of 5 with isPerson true, PersonId becomes 5 and RoleId 0; with false the
            // values swap.
            PersonId = isPerson ? id : 0;
            RoleId = !isPerson ? id : 0;
        }
    }

    public class SectionSlasRightsModel
    {
        public SectionSlasRightsGrid grid;
        public int SectionId { get; set; }
        /// <summary>
        /// Queried through tHdSection on every access of SectionName.
        /// </summary>
        public string SectionName => tHdSection.Get(SectionId, true).sHdSection;
        public SectionSlasRightsModel(int id)
        {
            grid = new SectionSlasRightsGrid(id);
            SectionId = id;
        }
    }
}
