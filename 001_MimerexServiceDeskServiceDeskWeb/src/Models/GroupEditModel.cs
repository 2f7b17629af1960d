/*
 * Edit form model for a group over its tRole row. The name becomes a required field labelled with
 * the localized GroupName text. Get loads the row by id and returns null when none matches.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class GroupEditModel : tRole
    {
        [Required]
        [Display(Name = "GroupName", ResourceType = typeof(Localization))]
        public override string sRole { get; set; }

        public static GroupEditModel Get(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<GroupEditModel>("select * from tRole where iRoleId = @RoleId", new { RoleId = id }, scope.Transaction)
                    .SingleOrDefault();
            }
        }
    }
}
