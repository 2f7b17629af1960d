/*
 * Holds the ids for a membership view and builds the matching membership grid from both ids. The
 * display name comes from the person record when RoleId is zero, and from the role lookup
 * otherwise.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class GroupMembershipModel
    {
        public GroupMembershipGrid Grid { get; set; }

        public int RoleId { get; set; }

        public int UserId { get; set; }

        /// <summary>
        /// Computed on each read, so every access repeats the person or role lookup; a RoleId of 0
        /// is what switches the source to UserId.
        /// </summary>
        public string Name
        {
            get
            {
                return RoleId == 0
                    ? tPerson.Get(UserId).sPerson
                    : tRole.SuggestOne(RoleId).DisplayLine1;
            }
        }



        public GroupMembershipModel(int roleId, int userId)
        {
            this.RoleId = roleId;
            this.UserId = userId;
            Grid = new GroupMembershipGrid(roleId, userId);

        }
    }
}
