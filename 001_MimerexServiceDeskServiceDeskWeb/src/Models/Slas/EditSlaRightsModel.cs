/*
 * Extends the tSlaRights record with fields used for editing: comma-separated person, role and
 * section id lists, a member id, a person flag and a type flag. GetRight has two paths. For id 0
 * it builds a blank model with a default role and SLA. For any other id it loads one row through
 * Dapper inside a connection scope. GetSuggestModel turns the person and role id lists into
 * suggestion entries, with persons listed first. A nested AutoMapper profile maps this model onto
 * EditSlaRightsUserOrRoleModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using AutoMapper;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    public class EditSlaRightsModel : tSlaRights
    {
        public int SectionRightsMemberId { get; set; }

        public string SectionIds { get; set; }

        public string PersonsIds { get; set; }

        public string RolesIds { get; set; }

        public bool IsPerson { get; set; }

        public int Type { get; set; } // 0 - pro všechny sekce, 1 - pouze pro zadané sekce

        public static EditSlaRightsModel GetRight(int id)
        {
            if(id == 0) // neexistující záznam: jedná se o nový záznam
            {
                EditSlaRightsModel newModel = new EditSlaRightsModel();
                // If no registered-users role is found, RolesIds becomes an empty string, so
                // GetSuggestModel later yields no role entries.
                newModel.RolesIds = tRole.GetRegisteredUsers()?.iRoleId.ToString() ?? "";
                // Falls back to SLA id 0 when GetLowest finds nothing.
                newModel.liSlaRightsSlaId = tSla.GetLowest()?.iSlaId ?? 0;
                return newModel;
            }

            using (var scope = ConnectionScope.Get())
            {
                // SectionRightsMemberId takes the role id, or the person id when the role id is
                // NULL. SingleOrDefault returns null when no row matches and throws if several do.
                var model = scope.Connection.Query<EditSlaRightsModel>(@"
                    SELECT *,
ISNULL(liSlaRightsRoleId, liSlaRightsPersonId) AS SectionRightsMemberId
FROM tSlaRights
where iSlaRightsId = @slaRightsId", new { slaRightsId = id }, scope.Transaction).SingleOrDefault();

                return model;
            }
        }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<EditSlaRightsModel, EditSlaRightsUserOrRoleModel>();
            }
        }

        public List<SuggestUserOrGroupModel> GetSuggestModel()
        {
            IEnumerable<SuggestUserOrGroupModel> personModels = null;
            IEnumerable<SuggestUserOrGroupModel> roleModels = null;

            IEnumerable<SuggestUserOrGroupModel> overallModel = null;

            if(!string.IsNullOrEmpty(this.PersonsIds) || !string.IsNullOrEmpty(this.RolesIds))
            {
                if(!string.IsNullOrEmpty(this.PersonsIds))
                {
                    // Select is lazy, so each id is parsed and looked up only when ToList runs at
                    // the end. A non-numeric entry, such as one left by a trailing comma, throws a
                    // FormatException at that point.
                    personModels = this.PersonsIds.Split(',').Select(personIdStr =>
                    {
                        var p = tPerson.Get(int.Parse(personIdStr));
                        return new SuggestUserOrGroupModel(p.iPersonId, p.sPerson, null, null, null, null, true, false);
                    });
                }
                    
                if(!string.IsNullOrEmpty(RolesIds))
                {
                    roleModels = RolesIds.Split(',').Select(roleIdStr =>
                    {
                        var p = tRole.GetById(int.Parse(roleIdStr));
                        return new SuggestUserOrGroupModel(p.iRoleId, p.sRole, null, null, null, null, false, false);
                    });
                }

                // At most one of the two sequences can be null here, because the outer check
                // guarantees that at least one id string is set.
                if (personModels == null)
                    overallModel = roleModels;
                else if (roleModels == null)
                    overallModel = personModels;
                else
                    overallModel = personModels.Concat(roleModels);

                // For example, PersonsIds "3,5" and RolesIds "7" give three entries: two persons
                // followed by one role.
                return overallModel.ToList();
            }
            else
            {
                return new List<SuggestUserOrGroupModel>();
            }
        }
    }
}
