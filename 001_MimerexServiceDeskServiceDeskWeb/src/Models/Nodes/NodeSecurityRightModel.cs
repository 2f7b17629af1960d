/*
 * Edit model for one node-access right, adding a MemberId/IsPerson pair that stands for either the
 * person or the role column of tblUserNodeRight. Get loads a stored row by id, or returns a blank
 * right for the given member when id is not positive. Execute maps MemberId back onto liPersonId
 * or liRoleId, then calls ObjectRight.Update or Add for the current user.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using Mimerex.API.AM;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes
{
    public class NodeSecurityRightModel : tblUserNodeRight
    {
        public int MemberId { get; set; }
        public bool IsPerson { get; set; }

        public NodeSecurityRightModel(){}
        public NodeSecurityRightModel(int personId, int roleId)
        {
            // A positive person id wins; for example (0, 7) gives a role member 7, while (3, 7)
            // gives person 3.
            IsPerson = personId > 0;
            MemberId = IsPerson ? personId : roleId;
            // New rights start with class 0 rather than null.
            lintClassId = 0;
        }

        public static NodeSecurityRightModel Get(int id, int personId, int roleId)
        {
            NodeSecurityRightModel res = new NodeSecurityRightModel(personId, roleId);
            if (id > 0)
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    const string query = "select * from  tblUserNodeRight where intUserNodeRightId = @id";
                    // Replaces the blank model with the stored row; the member fields are then
                    // derived from the row itself.
                    res = scope.Connection.Query<NodeSecurityRightModel>(query, new { id }, transaction: scope.Transaction).SingleOrDefault();
                    res.IsPerson = res.liPersonId.HasValue;
                    // The member type follows whichever foreign key the stored row has set, with
                    // person checked first.
                    res.MemberId = res.liPersonId.HasValue ? res.liPersonId.Value : res.liRoleId.Value;
                    // A null class on the stored row becomes 0, matching new rights.
                    res.lintClassId = res.lintClassId.GetValueOrDefault();
                }
            }
            return res;
        }

        public static void Execute(NodeSecurityRightModel model)
        {
            // Exactly one of the two foreign keys is set, and the other is cleared to null.
            model.liPersonId = model.IsPerson ? model.MemberId : (int?)null;
            model.liRoleId = model.IsPerson ? (int?)null : model.MemberId;
            // A positive id means a stored row, so it is updated; zero or less inserts a new
            // right.
            if (model.intUserNodeRightId > 0)
            {
                ObjectRight.Update((tblUserNodeRight)model, PersonPrincipal.CurrentPersonId);
            }
            else
            {
                ObjectRight.Add((tblUserNodeRight)model, PersonPrincipal.CurrentPersonId);
            }
        }
    }
}
