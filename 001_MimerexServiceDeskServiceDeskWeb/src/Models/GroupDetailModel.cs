/*
 * Builds the detail view of one role (group). Get loads the tRole row, then fills three lists.
 * RequesterOfServices holds the sections the role may request through SLA rights, held directly or
 * through roles it belongs to. NodeSecurity holds its node and class rights. DataQuery holds its
 * data queries, and is loaded only when the current user is an admin or settings manager. Members
 * and Rights are computed properties that query the database on every read, keyed on iRoleId.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class GroupDetailModel : tRole
    {
        public List<string> RequesterOfServices { get; set; }
        public List<DataQueryDetail> DataQuery { get; set; }
        public List<NodesSecurityStrigns> NodeSecurity { get; set; }

        public static GroupDetailModel Get(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                // SingleOrDefault throws if more than one role row matches.
                var Group = scope.Connection.Query<GroupDetailModel>("select * from tRole where iRoleId = @RoleId", new { RoleId = id }, scope.Transaction).SingleOrDefault();
                // The first half takes rights granted to the role itself. The second half takes
                // rights granted to roles that list this role as a member. UNION ALL followed by
                // GROUP BY yields each live section name once, sorted by name.
                Group.RequesterOfServices = scope.Connection.Query<string>(@"
SELECT sHdSection
FROM (
	SELECT hds.sHdSection
	FROM tSlaRights slr 
	INNER JOIN tSla sla ON sla.iSlaId=slr.liSlaRightsSlaId 
	INNER JOIN tHdSection hds ON hds.iHdSectionId=slr.liHdSectionId 
	WHERE hds.dHdSectionRemoved IS NULL AND sla.dSlaRemoved IS NULL AND slr.liSlaRightsRoleId = @RoleId 
	
	UNION ALL 
	
	SELECT hds.sHdSection
	FROM tSlaRights slr 
	INNER JOIN tSla sla ON sla.iSlaId=slr.liSlaRightsSlaId 
	INNER JOIN tHdSection hds ON hds.iHdSectionId=slr.liHdSectionId 
	INNER JOIN tRole ro ON ro.iRoleId = slr.liSlaRightsRoleId 
	WHERE hds.dHdSectionRemoved IS NULL AND sla.dSlaRemoved IS NULL 
		AND slr.liSlaRightsRoleId IN (SELECT DISTINCT liRoleRoleRoleId FROM tRoleRole WHERE liRoleRoleMemberRoleId = @RoleId)
) GC 
GROUP BY sHdSection
ORDER BY sHdSection", new { RoleId = id }, scope.Transaction).ToList();
                // The node name comes from vNodeClass. The class name comes from vClass, falling
                // back to tblDict text where lintAllClassObjId is 0. All joins are left joins, so
                // rights without a matching node or class still produce rows.
                Group.NodeSecurity = scope.Connection.Query<NodesSecurityStrigns>(@"
SELECT
	N.txtName AS [NodeName],
    ISNULL(C.txtClass,D.txtText)AS [ClassName]
FROM tblUserNodeRight AS R
	LEFT JOIN vNodeClass AS N ON R.lintNodeId=N.intNodeId
	LEFT JOIN vClass AS C ON R.lintClassId=C.intClassId
	LEFT JOIN tblDict AS D ON D.lintAllClassObjId = 0
WHERE liRoleId=@RoleId order by ClassName, NodeName", new
                { RoleId = id }, scope.Transaction).ToList();
                // The check is on the signed-in user, not the group. When it fails, DataQuery
                // stays null rather than empty.
                if(PermissionToDataQueries)
                {
                    // A query matches when its permission names this role directly or names a role
                    // this role is a member of.
                    Group.DataQuery = scope.Connection.Query<DataQueryDetail>(@"
select DQ.id, DQ.Name
from DataQuery DQ
left join DataQueryPermission DQP on DQ.id = DQP.DataQueryId
left join tRoleRole RR on RR.liRoleRoleRoleId = DQP.RoleId
where RR.liRoleRoleMemberRoleId = @RoleId or DQP.RoleId = @RoleId", new { RoleId = id }, scope.Transaction).ToList();
                }

                return Group;
            }
        }

        public static bool PermissionToDataQueries { get { return PersonPrincipal.CurrentPerson.IsAdmin() || PersonPrincipal.CurrentPerson.IsSettingsManager(); } }

        /// <summary>
        /// Each read runs a fresh GroupMembers.Get.
        /// </summary>
        public GroupMembers Members { get { return GroupMembers.Get(iRoleId); } }

        /// <summary>
        /// Section right flags per section, where IrregularOperator is exposed as RequestsReporter.
        /// Direct rows come first, then rows inherited from parent roles. Inherited rows also
        /// require RequesterRoleId to match an existing role, through the inner join, while direct
        /// rows do not.
        /// </summary>
        public List<UserRight> Rights
        {
            get
            {
                using (var scope = ConnectionScope.Get())
                {
                    return scope.Connection.Query<UserRight>(@"SELECT 
hdsr.bHdSectionRightsSolver Solver
,hdsr.bHdSectionRightsOperator Operator
,hdsr.bHdSectionRightsManager Manager
,hdsr.Reader
,hdsr.ExceptionalSolver
,hdsr.IrregularOperator RequestsReporter
,hds.sHdSection Section
			FROM tHdSectionRights AS hdsr 
			INNER JOIN tHdSection hds ON hds.iHdSectionId=hdsr.liHdSectionRightsHdSectionId  
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsRoleId= @roleId
			UNION ALL 
			SELECT 
			hdsr.bHdSectionRightsSolver Solver
,hdsr.bHdSectionRightsOperator Operator
,hdsr.bHdSectionRightsManager Manager
,hdsr.Reader
,hdsr.ExceptionalSolver
,hdsr.IrregularOperator RequestsReporter
,hds.sHdSection Section
			FROM tHdSectionRights hdsr 
			INNER JOIN tHdSection hds ON hds.iHdSectionId = hdsr.liHdSectionRightsHdSectionId 
			INNER JOIN tRole ro ON ro.iRoleId = hdsr.liHdSectionRightsRoleId 
			INNER JOIN tRole rr ON rr.iRoleId=hdsr.RequesterRoleId
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsRoleId IN (SELECT DISTINCT liRoleRoleRoleId FROM tRoleRole WHERE liRoleRoleMemberRoleId = @roleId)
			", new { roleId = iRoleId }, scope.Transaction).ToList();
                }
            }
        }
    }
}
