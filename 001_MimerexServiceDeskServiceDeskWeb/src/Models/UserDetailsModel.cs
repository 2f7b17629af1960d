/*
 * Loads the detail view of one person from the database. Get reads the tPerson row with its
 * account name, then fills role membership, requested service sections, node rights, work load and
 * data queries, all on the same scope's connection and transaction. Each optional list is queried
 * only when its module flag or permission is on, and otherwise gets an empty list. Get does not
 * fill Rights: reading Rights runs its own query with iPersonId, so that id must be set first.
 * Small row types used by these queries follow the model.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{

    /// <summary>
    /// Inherits the person columns from tPerson, so Dapper maps the tPerson columns that Get
    /// selects straight onto this type.
    /// </summary>
    public class  UserDetailsModel : tPerson
    {

        public UserDetailsModel()
        {
        }

        /// <summary>
        /// Filled from the LEFT JOIN to tAccount, so it is null when the person has no matching
        /// account.
        /// </summary>
        [DisplayFieldsProperty(), Display(Name = "Organization", ResourceType = typeof(Localization))]
        public string sAccount { get; set; }

        /// <summary>
        /// Not stored: every read opens a scope and runs the query again, so keep the result if you
        /// need it more than once. The rows come from two branches joined by UNION ALL, one for
        /// rights granted to the person directly and one for rights granted to any role the person
        /// belongs to. Duplicates are kept, so a section granted both directly and through one role
        /// gives two rows. Both branches exclude removed sections.
        /// </summary>
        public List<UserRight> Rights
        {
            get
            {
                using (ScopeInfo scopeInfo = ConnectionScope.Get())
                {
                    List<UserRight> queryData = new List<UserRight>();
                    // The column aliases must match the UserRight property names for Dapper to map
                    // them, for example IrregularOperator is aliased to RequestsReporter.
                    queryData = scopeInfo.Connection.Query<UserRight>(@"SELECT 
hdsr.bHdSectionRightsSolver Solver
,hdsr.bHdSectionRightsOperator Operator
,hdsr.bHdSectionRightsManager Manager
,hdsr.Reader
,hdsr.ExceptionalSolver
,hdsr.IrregularOperator RequestsReporter
,hds.sHdSection Section
			FROM tHdSectionRights AS hdsr
			INNER JOIN tHdSection hds ON hds.iHdSectionId=hdsr.liHdSectionRightsHdSectionId 
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsPersonId= @PersonId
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
			WHERE hds.dHdSectionRemoved IS NULL AND hdsr.liHdSectionRightsRoleId IN (SELECT DISTINCT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @PersonId)
			",
                        new
                        {
                            PersonId = this.iPersonId
                        }, scopeInfo.Transaction).ToList();
                    return queryData;
                }
            }
        }

        public List<string> Membership { get; set; }

        public List<string> RequesterOfServices { get; set; }

        public List<NodesSecurityStrigns> NodeSecurity { get; set; }

        public List<WorkLoadPreview> WorkLoad { get; set; }

        public List<DataQueryDetail> DataQuery { get; set; }

        /// <summary>
        /// For an unknown id this returns a placeholder model instead of null, so callers can
        /// render the result without a null check.
        /// </summary>
        public static UserDetailsModel Get(int id)
        {
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                // SingleOrDefault returns null when no row matches and throws when more than one
                // row matches.
                UserDetailsModel details = scopeInfo.Connection.Query<UserDetailsModel>(
                        @"
                        SELECT 
                        t1.iPersonId,
                        t1.sPerson,
                        t1.sPersonLogin,
                        t1.SamAccountName,
                        t1.sPersonEmail,
                        t1.sPersonMobile,
                        t1.bHidden,
                        t1.dPersonRemoved,
                        t1.PersonPortraitHash,
                        t1.PersonBehaviorId,
                        t1.sPersonWorkPosition,
                        t1.sPersonDepartment,
                        t1.App,
                        t1.AzureAdObjectId,
                        t1.AadAppClientId,
                        t1.AadAppTenantId,
                        t1.sPersonAdGuid,
                        sAccount FROM tPerson as t1
                        LEFT JOIN tAccount ON t1.liAccountId = tAccount.iAccountId 
                        WHERE t1.iPersonId = @personId", new { personId = id }, scopeInfo.Transaction).SingleOrDefault();

                // The placeholder keeps iPersonId at 0, shows the localized not-found text as the
                // name and has all five lists empty.
                if (details == null)
                {
                    return new UserDetailsModel { sPerson = Localization.RecordDoesNotExist, Membership = new List<string>(), RequesterOfServices = new List<string>(), NodeSecurity = new List<NodesSecurityStrigns>(), WorkLoad = new List<WorkLoadPreview>(), DataQuery = new List<DataQueryDetail>() };
                }

                // Lists only the tRolePerson rows whose included-role column is null.
                details.Membership = scopeInfo.Connection.Query<string>(
@"
select
    r.sRole
from tRolePerson as rp 
    inner join tRole as r on r.iRoleId=rp.liRolePersonRoleId 
where rp.liRolePersonPersonId=@PersonId and rp.liRolePersonIncludedRoleId is null", new { PersonId = id }, scopeInfo.Transaction).ToList();

                // GROUP BY merges sections reached both directly and through roles, so each name
                // appears once, sorted by name.
                details.RequesterOfServices = ActivationHelper.IsSdActivated ? scopeInfo.Connection.Query<string>(
@"
 SELECT sHdSection
 FROM (
	 SELECT hds.sHdSection
	 FROM tSlaRights slr 
	 INNER JOIN tSla sla ON sla.iSlaId=slr.liSlaRightsSlaId 
	 INNER JOIN tHdSection hds ON hds.iHdSectionId=slr.liHdSectionId 
	 WHERE hds.dHdSectionRemoved IS NULL AND sla.dSlaRemoved IS NULL AND slr.liSlaRightsPersonId = @PersonId 
	 
	 UNION ALL 
	 
	 SELECT hds.sHdSection
	 FROM tSlaRights slr 
	 INNER JOIN tSla sla ON sla.iSlaId=slr.liSlaRightsSlaId 
	 INNER JOIN tHdSection hds ON hds.iHdSectionId = slr.liHdSectionId 
	 INNER JOIN tRole ro ON ro.iRoleId = slr.liSlaRightsRoleId 
	 WHERE hds.dHdSectionRemoved IS NULL AND sla.dSlaRemoved IS NULL 
		AND slr.liSlaRightsRoleId IN (SELECT DISTINCT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @PersonId)
) GC  
 GROUP BY sHdSection
 ORDER BY sHdSection", new { PersonId = id }, scopeInfo.Transaction).ToList() : new List<string>();

                // When a right has no matching class, ClassName falls back to the tblDict text
                // joined on lintAllClassObjId = 0.
                details.NodeSecurity = ActivationHelper.IsAmActivated ? scopeInfo.Connection.Query<NodesSecurityStrigns>(
@"
SELECT
	N.txtName AS [NodeName],
    ISNULL(C.txtClass,D.txtText)AS [ClassName]
FROM tblUserNodeRight AS R
	LEFT JOIN vNodeClass AS N ON R.lintNodeId=N.intNodeId
	LEFT JOIN vClass AS C ON R.lintClassId=C.intClassId
	LEFT JOIN tblDict AS D ON D.lintAllClassObjId = 0
WHERE liPersonId=@PersonId order by ClassName, NodeName",
    new { PersonId = id }, scopeInfo.Transaction).ToList() : new List<NodesSecurityStrigns>();

                // Only the start date, end date and hours columns are read, and hours is aliased
                // to HoursPerDay to match WorkLoadPreview.
                details.WorkLoad = ActivationHelper.IsAttendanceActivated ? scopeInfo.Connection.Query<WorkLoadPreview>(
                    @"
SELECT dStart, dEnd, iWorkHoursPerDay HoursPerDay from tWorkLoad
WHERE liPersonId = @PersonId", new { PersonId = id }, scopeInfo.Transaction).ToList() : new List<WorkLoadPreview>();

                // Without this permission DataQuery is never assigned, so it stays null for a
                // person who was found, unlike the other lists.
                if (GroupDetailModel.PermissionToDataQueries)
                {
                    // DISTINCT removes repeats when a query is granted to the person and also to
                    // one or more of the person's roles.
                    List<DataQueryDetail> _dataQuery = scopeInfo.Connection.Query<DataQueryDetail>(@"
select distinct DQ.id, DQ.Name
from DataQuery DQ
left join DataQueryPermission DQP on DQ.id = DQP.DataQueryId
left join tRolePerson RP on RP.liRolePersonRoleId = DQP.RoleId
where DQP.PersonId = @PersonId or RP.liRolePersonPersonId = @PersonId", new { PersonId = id }, scopeInfo.Transaction).ToList();
                    details.DataQuery = _dataQuery;
                }

                return details;
            }
        }
        

        
    }

    #region classes
    /// <summary>
    /// Row shape for the Rights query, whose column aliases match these property names.
    /// </summary>
    public class UserRight
    {
        public string Section { get; set; }
        public bool Solver { get; set; }
        public bool Operator { get; set; }
        public bool Manager { get; set; }
        public bool Reader { get; set; }
        public bool ExceptionalSolver { get; set; }
        public bool RequestsReporter { get; set; }
    }

    /// <summary>
    /// Row shape for tWorkLoad rows, where NULL start or end dates map to null.
    /// </summary>
    public class WorkLoadPreview
    {
        public DateTime? dStart { get; set; }
        public DateTime? dEnd { get; set; }
        public int HoursPerDay { get; set; }
    }

    /// <summary>
    /// Holds one role option and whether it is checked, and the parameterless constructor lets it
    /// be created without arguments.
    /// </summary>
    public class EditUserCheckBoxList
    {
        public EditUserCheckBoxList()
        {

        }
        public EditUserCheckBoxList(int iRoleId, string sRole, bool isChecked)
        {
            this.iRoleId = iRoleId;
            this.sRole = sRole;
            this.isChecked = isChecked;
        }
        public int iRoleId { get; set; }
        public string sRole { get; set; }
        public bool isChecked { get; set; }
    }
    #endregion
}
