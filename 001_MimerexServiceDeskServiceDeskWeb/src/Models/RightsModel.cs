/*
 * Models behind the section-rights screens. RightsModel and SectionRightsModel wrap a rights grid
 * for one person, role or section, and look up its display name on demand. EditRightsModel extends
 * a tHdSectionRights row with form fields, loads one right, and supplies member suggestions and
 * role choices. EditRightsUserOrRoleModel copies an edit model and adds a sections list, and
 * ReplaceAllRightsModel prepares the options for replacing a section's rights. Every database read
 * opens its own ConnectionScope and passes that scope's transaction to Dapper.
 */
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.API.Common.Model.Database;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{   
    public class RightsModel
    {
        #region properties

        public int PersonId { get; set; }

        public int RoleId { get; set; }

        public Sections.RightsGrid grid;

        public string Name
        {
            get
            {
                // This is computed on every access. A RoleId of 0 means the model was built for a
                // person, so the person's name is returned; otherwise it returns the role's first
                // display line.
                return RoleId == 0 ? tPerson.Get(PersonId).sPerson : tRole.SuggestOne(RoleId).DisplayLine1;
            }
        }

        #endregion

        public RightsModel()
        {
            //constructor for filter
            grid = new RightsGrid();
        }

        public RightsModel(int id, bool isPerson)
        {
            //constructor for editform
            grid = new RightsGrid(id, isPerson);
            // Exactly one of PersonId and RoleId is set and the other stays 0, which is what Name
            // uses to choose between person and role.
            PersonId = isPerson ? id : 0;
            RoleId = isPerson ? 0 : id;
        }
    }

    public class EditRightsUserOrRoleModel : EditRightsModel
    {
        public SlasSectionsList sectionsGrid { get; set; }
        /// <summary>
        /// Copies the given model field by field. PersonsIds and RolesIds are not among these
        /// fields and stay null. Any field added to the base classes must also be copied here to
        /// survive.
        /// </summary>
        public EditRightsUserOrRoleModel(EditRightsModel model):base()
        {
            this.SectionRightsMemberId = model.SectionRightsMemberId;
            this.SectionIds = model.SectionIds;
            this.RoleEveryone = model.RoleEveryone;
            this.IsPerson = model.IsPerson;
            this.Type = model.Type;
            this.bHdSectionRightsManager = model.bHdSectionRightsManager;
            this.bHdSectionRightsOperator = model.bHdSectionRightsOperator;
            this.bHdSectionRightsSolver = model.bHdSectionRightsSolver;
            this.ExceptionalSolver = model.ExceptionalSolver;
            this.IrregularOperator = model.IrregularOperator;
            this.Reader = model.Reader;
            this.iHdSectionRightsId = model.iHdSectionRightsId;
            this.liHdSectionRightsHdSectionId = model.liHdSectionRightsHdSectionId;
            this.liHdSectionRightsPersonId = model.liHdSectionRightsPersonId;
            this.liHdSectionRightsRoleId = model.liHdSectionRightsRoleId;
            this.RequesterRoleId = model.RequesterRoleId;

            this.sectionsGrid = new SlasSectionsList();
        }
        public EditRightsUserOrRoleModel() : base()
        {
            this.sectionsGrid = new SlasSectionsList();
        }
    }

    public class EditRightsModel : tHdSectionRights
    {
        #region properties

        public int SectionRightsMemberId { get; set; }

        public string SectionIds { get; set; }

        public string PersonsIds { get; set; }

        public string RolesIds { get; set; }

        public int RoleEveryone { get; set; }

        public bool IsPerson { get; set; }

        public int Type { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// An id of 0 returns an empty model for a new right without touching the database.
        /// Otherwise the row is read, and SectionRightsMemberId takes the role id when one is set,
        /// else the person id.
        /// </summary>
        public static EditRightsModel GetRight(int id)
        {
            if (id == 0)
            {
                return new EditRightsModel();
            }
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                EditRightsModel row = scope.Connection.Query<EditRightsModel>(@"
                    SELECT tsr.*,
case when tsr.liHdSectionRightsRoleId is null then tsr.liHdSectionRightsPersonId else tsr.liHdSectionRightsRoleId end as SectionRightsMemberId 
FROM tHdSectionRights tsr
WHERE tsr.iHdSectionRightsId = @sectionRightsId", new { sectionRightsId = id }, transaction: scope.Transaction, buffered: true).SingleOrDefault();
                // A separate query fills this in, so the edit form also receives the id of the
                // everyone role.
                row.RoleEveryone = GetRoleEveryone();
                return row;
            }
        }

        public static int GetRoleEveryone()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // SingleOrDefault yields 0 when no role has bRoleEveryone set, and throws when
                // more than one has it.
                return scope.Connection.Query<int>(@"
                    SELECT iRoleId FROM tRole WHERE bRoleEveryone = 1", transaction: scope.Transaction, buffered: true).SingleOrDefault();
            }
        }

        /// <summary>
        /// Returns at most 100 dynamic rows for a member picker. A null pattern becomes empty, and
        /// the like '%' + pattern + '%' filter then matches every name.
        /// </summary>
        public static IEnumerable<object> GetNewSectionMembersComboBoxItems(bool hostAllowed, string pattern = "", bool suggestApprovers = false)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                if (pattern == null) pattern = "";
                // When approvers are requested and nothing was typed, recent approval starters are
                // offered instead of search results.
                if (suggestApprovers && string.IsNullOrEmpty(pattern))
                {
                    return SuggestLastApprovers(scope);
                }
                return SuggestMembers(hostAllowed, pattern, suggestApprovers, scope);
            }
        }

        private static IEnumerable<object> SuggestMembers(bool hostAllowed, string pattern, bool suggestApprovers, ScopeInfo scope)
        {
            // Persons and roles are searched in one UNION, where the Person column is 1 for
            // persons and 0 for roles, and names match through the case- and accent-insensitive
            // Latin1_General_CI_AI collation. DisplayLine2 prefixes each present detail with '; ',
            // cuts the text to 300 characters, and STUFF drops the first two characters. For
            // example, department IT and phone 123 give '; IT; 123', which becomes 'IT; 123'.
            string query = @"
                    select 	p.iPersonId Id,
	p.sPerson DisplayLine1,
	p.sPersonEmail as PersonEmail,
	p.Email2 as PersonEmail2,
	STUFF(left(isnull(N'; ' + p.sPersonDepartment,N'')
		+ isnull(N'; ' +p.sPersonOffice,'')
		+ isnull(N'; ' +p.sPersonPersonalNumber,N'')
		+ isnull(N'; ' +a.sAccount,N'')
		+ isnull(N'; ' +p.sPersonPhone ,N'')
		+ isnull(N'; ' +p.sPersonMobile,N''),300), 1, 2, '')  DisplayLine2,
	1 as Person,
	p.PersonPortraitHash
from tPerson p
	left join tAccount a on a.iAccountId=p.liAccountId
where p.PersonBehaviorId = 1
	and ((p.bHidden = 0	and p.dPersonRemoved is null and p.bPersonAccountDisabled = 0))
    and sPerson like '%' + @pattern + '%' collate Latin1_General_CI_AI
    [$bPersonGuestAllowed_condition$]
    [$approversCondition_person$]
UNION
select r.iRoleId Id,
	r.sRole DisplayLine1,
	NULL as PersonEmail,
	NULL as PersonEmail2,
	NULL as DisplayLine2,
	0 as Person,
    NULL as PersonPortraitHash 
From tRole r
	where sRole like '%' + @pattern + '%' collate Latin1_General_CI_AI
    [$approversCondition_group$]
order by DisplayLine1 asc";
            // Without hostAllowed, guest persons are excluded. The bracketed placeholders are
            // replaced only with fixed text, while the search text reaches SQL as the @pattern
            // parameter.
            query = query.Replace("[$bPersonGuestAllowed_condition$]", hostAllowed? "": " and bPersonGuest != 1");
            // For approver suggestions, only persons with at least one email address remain.
            query = query.Replace("[$approversCondition_person$]", suggestApprovers ? " and (p.sPersonEmail is not null or p.Email2 is not null)" : "");
            // For approver suggestions, only roles with at least one member who is not removed,
            // disabled or hidden and has an email address remain.
            query = query.Replace("[$approversCondition_group$]", suggestApprovers ? @" and exists(select 1 from (SELECT distinct liRolePersonPersonId
                    FROM tRolePerson RP
                    WHERE liRolePersonRoleId = r.iRoleId) s
                    JOIN tPerson P ON s.liRolePersonPersonId = P.iPersonId
                    AND dPersonRemoved IS NULL
                    AND bPersonAccountDisabled = 0
                    AND bHidden = 0
                    AND(P.sPersonEmail IS NOT NULL OR P.Email2 IS NOT NULL))" : "");

            // buffered: true reads every row into memory before the scope is disposed on return.
            // Take(100) then caps what the caller sees, after the order by DisplayLine1.
            return scope.Connection.Query(query, new { pattern }, transaction: scope.Transaction, buffered: true).Take(100);
        }

        private static IEnumerable<object> SuggestLastApprovers(ScopeInfo scope)
        {
            // Lists once each person who started an approval that has at least one approval item,
            // leaving out system, disabled, hidden and removed persons. Priority is 1 only for the
            // current person, so ordering by priority desc puts the current user first. The order
            // of everyone else is not fixed by the query.
            string query = @"
                        select p.iPersonId Id,
	                        p.sPerson DisplayLine1,
	                        p.sPersonEmail as PersonEmail,
	                        p.Email2 as PersonEmail2,
	                        STUFF(left(isnull(N'; ' + p.sPersonDepartment,N'')
		                        + isnull(N'; ' +p.sPersonOffice,'')
		                        + isnull(N'; ' +p.sPersonPersonalNumber,N'')
		                        + isnull(N'; ' +a.sAccount,N'')
		                        + isnull(N'; ' +p.sPersonPhone ,N'')
		                        + isnull(N'; ' +p.sPersonMobile,N''),300), 1, 2, '')  DisplayLine2,
	                        1 as Person,
	                        p.PersonPortraitHash
                        from (
                        select iPersonId, [priority] from 
                        (
                        select p.iPersonId,
                        case when liHdTicketApprovalStartedPersonId = @currentPersonId then 1 else 0 end as [priority]
                        from tHdTicketApprovalItem ai
                        join tHdTicketApproval a on ai.liHdTicketApprovalItemHdTicketApprovalId=a.iHdTicketApprovalId
                        join tPerson p on a.liHdTicketApprovalStartedPersonId=p.iPersonId
                        where bPersonSystem = 0 and bPersonAccountDisabled = 0 and bHidden = 0 and dPersonRemoved is null
                        ) a group by iPersonId, [priority] 
                        ) lastApprovers
                        join tPerson p on lastApprovers.iPersonId=p.iPersonId
                        left join tAccount a on p.liAccountId=a.iAccountId
                        order by priority desc";

            // Uses the same buffering and 100-row cap as SuggestMembers, with the current person
            // id taken from PersonPrincipal.
            return scope.Connection.Query(query, new { currentPersonId = PersonPrincipal.CurrentPersonId }, transaction: scope.Transaction, buffered: true).Take(100);
        }

        #endregion

        #region relation properties

        /// <summary>
        /// Queries all roles on every read and marks the one equal to RequesterRoleId as selected,
        /// so the form preselects the requester role. When no role matches, nothing is selected.
        /// </summary>
        public IEnumerable<System.Web.Mvc.SelectListItem> AllRoles
        {
            get  
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {

                    IEnumerable<dynamic> roles = scope.Connection.Query(@"
                        select iRoleId, sRole from tRole
                        ", new { }, transaction: scope.Transaction, buffered: true);
                    List<System.Web.Mvc.SelectListItem> roleNames = new List<System.Web.Mvc.SelectListItem>();
                    roleNames.AddRange(roles.Select(role => new System.Web.Mvc.SelectListItem()
                    {
                        Selected = RequesterRoleId == role.iRoleId ,
                        Value = role.iRoleId.ToString(),
                        Text = role.sRole
                    }));
                    return roleNames;
                }
            }
        }

        #endregion
    }

    public class SectionRightsModel
    {
        #region properties

        public int SectionId { get; set; }

        public string SectionName
        {
            get
            {
                // The name is read through tHdSection.Get each time this property is accessed.
                return tHdSection.Get(SectionId, true).sHdSection;
            }
        }

        public Sections.SectionRightsGrid grid;

        #endregion

        public SectionRightsModel(int id)
        {
            grid = new SectionRightsGrid(id);
            this.SectionId = id;
        }

    }

    public class ReplaceAllRightsModel
    {
        #region properties

        public int SectionId { get; set; }

        public string SectionsIds { get; set; }

        public string SectionName { get; set; }

        public bool EnableInheritanceChoice { get; set; }

        public int ModelSectionId { get; set; }

        public string ModelSectionName { get; set; }

        /// <summary>
        /// Replace all rights method type.
        /// </summary>
        public ReplaceMethod ReplaceRights { get; set; }

        /// <summary>
        /// Replace all rights method.
        /// </summary>
        public enum ReplaceMethod
        {
            /// <summary>
            /// Way to replace all rights as empty.
            /// </summary>
            InheritFromParentService = 1,

            /// <summary>
            /// Way to replace all rights as same as section.
            /// </summary>
            OverwriteByRequestersOfService = 2
        }

        #endregion

        #region constructor

        /// <summary>
        /// Default class constructor.
        /// </summary>
        public ReplaceAllRightsModel() { }

        /// <summary>
        /// Parametric class constructor.
        /// </summary>
        /// <param name="sectionId">Section Id.</param>
        public ReplaceAllRightsModel(int sectionId)
        {
            SectionId = sectionId;
            // A sectionId of 0 means no specific section, so the name is empty and the inheritance
            // choice is offered. For a real section, the choice is offered only when it has a
            // parent, since InheritFromParentService needs one. For example, a top-level section
            // without liHdSectionParentHdSectionId gives EnableInheritanceChoice false.
            if (SectionId != 0)
            {
                tHdSection section = tHdSection.Get(sectionId, true);
                SectionName = section.sHdSection;
                EnableInheritanceChoice = section.liHdSectionParentHdSectionId.HasValue;
            }
            else
            {
                SectionName = "";
                EnableInheritanceChoice = true;
            }
        }

        #endregion
    }
}
