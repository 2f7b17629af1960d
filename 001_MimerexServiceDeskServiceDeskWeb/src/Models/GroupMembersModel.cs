/*
 * Page model for a group's member list. It builds the members grid for the role id and loads the
 * tRole row, which is null if no row matches. AllowEdit decides whether the list may be changed.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups;
using Dapper;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class GroupMembersModel
    {
        public GroupMembersGrid Grid { get; set; }
		public tRole Role { get; set; }
		/// <summary>
		/// False for roles with the RPA assets access behavior and for the everyone role.
		/// </summary>
		public bool AllowEdit { get { return Role.RoleBehaviorId != (int)RoleBehaviorDefinition.Behavior.bhRPAAssetsAccess && !Role.bRoleEveryone; } }

		public GroupMembersModel(int roleId)
        {
            Grid = new GroupMembersGrid(roleId);
			SetModel(roleId);
		}

		private void SetModel(int roleId)
		{
			using (var scope = ConnectionScope.Get())
			{
				Role =  scope.Connection.Query<tRole>("select * from tRole where iRoleId = @RoleId", new { RoleId = roleId }, scope.Transaction).SingleOrDefault();
			}
		}
	}
}
