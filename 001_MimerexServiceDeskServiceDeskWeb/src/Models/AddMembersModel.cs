/*
 * Plain data holder for an Id, a RoleId and a UserId, with no behaviour of its own.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AddMembersModel
    {
        public int Id { get; set; }
        public int RoleId { get; set; }
        public int UserId { get; set; }
    }
}
