using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Mimerex.API.Common.AuditLog;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.RoleBehavior;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Editační model (model bude použit v editačních formulářích tPerson)
    /// </summary>
    public class EditPersonModel : tPerson
    {
        [Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Person", ResourceType = typeof(Localization))]
        public override string sPerson { get; set; }
        [Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "sPersonLogin", ResourceType = typeof(Localization))]
        public override string sPersonLogin { get; set; }

        [NoTrim]
        public string Password { get; set; }

        [API.Utils.Ignore]
        public List<EditPersonCheckBoxList> RolesCheckBoxes { get; set; }

        [API.Utils.Ignore]
        public bool CreatingPerson { get; set; }

        private class RolesModel
        {
            public int iRoleId { get; set; }
            public string sRole { get; set; }
            public bool isChecked { get; set; }
        }

        /// <summary>
        /// Nacte person podle id osoby
        /// Pokud je id==0, vytvori prazdny objekt (je treba k ulozeni do DB nastavit parametry)
        /// </summary>
        public static EditPersonModel GetPerson(int id)
        {
            if (id == 0)
            {
                return new EditPersonModel();
            }

            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<EditPersonModel>(@"
                    SELECT * FROM tPerson WHERE iPersonId = @iPersonId", new { iPersonId = id }, transaction: scope.Transaction).SingleOrDefault();
        }

        public static bool CanEditPerson( int personId )
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<bool>(@"
SELECT TOP 1 1 FROM PersonManager WHERE ManagerPersonId = @currentPersonId and EmployeePersonId = @personId", new { personId = personId, currentPersonId = PersonPrincipal.CurrentPersonId }, transaction: scope.Transaction) .SingleOrDefault();
        }

        public async static Task<IEnumerable<dynamic>> GetNewManagerComboBoxItemsAsync(int editId, int managerId, string pattern, CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                var commandText = $@"
CREATE TABLE #SuggestNewManager
(
    PersonId INT,
    PersonEmail NVARCHAR(255),
    PersonEmail2 NVARCHAR(255),
    DisplayLine1 NVARCHAR(MAX),
    DisplayLine2 NVARCHAR(MAX),
    DisplaySingleLine NVARCHAR(MAX),

    [Order] int IDENTITY
)

INSERT INTO #SuggestNewManager
  exec spPersonSearch @sample = @pattern, @accountId = NULL, @guest = 1, @personId = NULL, @where = '
                    AND p.iPersonId in
                    (SELECT DISTINCT EmployeePersonId FROM PersonManager WHERE ManagerPersonId = {managerId}
                    AND EmployeePersonId NOT IN (SELECT EmployeePersonId FROM PersonManager WHERE ManagerPersonId = {editId}
					UNION SELECT liPersonManagerPersonId from tPerson where iPersonId = {editId}
					UNION SELECT iPersonId from tPerson where iPersonId = {managerId}
					) union select iPersonId FROM tPerson where iPersonId = {managerId}
					union SELECT liPersonManagerPersonId from tPerson where iPersonId = {editId})
                    AND p.iPersonId != {editId}
					and bHidden = 0
					AND dPersonRemoved is NULL', @top = 50

SELECT
S.PersonId,
S.PersonEmail,
S.PersonEmail2,
S.DisplayLine1,
S.DisplayLine2,
S.DisplaySingleLine,
PersonPortraitHash
FROM #SuggestNewManager S
JOIN tPerson P ON S.PersonId = P.iPersonId
ORDER BY S.[Order] ASC
";
                return await scope.Connection.QueryAsync(new CommandDefinition(
                    commandText: commandText,
                    parameters: new { editId = editId, managerId = managerId, pattern = pattern ?? "" },
                    transaction: scope.Transaction,
                    flags: CommandFlags.Buffered,
                    cancellationToken: cancellationToken
                ));
            }
        }

        public static Dictionary<int, string> GetCheckBoxRoles(int managerId)
        {
            var rolesDic = new Dictionary<int, string>();
            List<RolesModel> roles = null;

            using (var scope = ConnectionScope.Get())
                roles = scope.Connection.Query<RolesModel>(@"
                    WITH Roles(ParentRole, ChildRole, [Level])
                    AS
                    (
                        SELECT R.iRoleId, R.iRoleId, 1
                        FROM tRole R
                        WHERE R.RoleBehaviorId = 1
                            AND R.bRoleEveryone = 0
                    
                        UNION ALL
                
                        SELECT RR.liRoleRoleRoleId, R1.ChildRole, R1.[Level] + 1
                        FROM Roles R1
                            JOIN tRoleRole RR ON R1.ParentRole = RR.liRoleRoleMemberRoleId
                            JOIN tRole R ON R.iRoleId = RR.liRoleRoleRoleId
                        WHERE R.bRoleEveryone = 0
                            AND R1.[Level] < 50 -- maximalni vypocet zanoreni do 50 urovni, pak uz je to asi zacykleni
                    )
                    SELECT DISTINCT R.iRoleId, R.sRole
                    FROM tRolePerson RP
                        INNER JOIN tRole R ON R.iRoleId = RP.liRolePersonRoleId
                        LEFT JOIN (SELECT DISTINCT ParentRole, ChildRole FROM Roles) AS RT ON RP.liRolePersonRoleId = RT.ChildRole
                        INNER JOIN tSlaRights SR ON SR.liSlaRightsRoleId = RT.ParentRole
                    WHERE RP.liRolePersonPersonId = @ManagerId
                            AND R.RoleBehaviorId = 1
                            AND R.bRoleEveryone = 0
                            AND RP.liRolePersonIncludedRoleId IS NULL
                            AND NOT EXISTS --Nenabizet skupiny ze kterych plyne clenstvi v systemovych skupinach
                            (
                                SELECT 1
                                FROM Roles AS RolesIn
                                    LEFT JOIN tRole AS tRoleIn ON tRoleIn.iRoleId = RolesIn.ParentRole
                                WHERE RolesIn.ChildRole = R.iRoleId
                                    AND tRoleIn.RoleBehaviorId != 1
                            )
                    ORDER BY sRole", new { ManagerId = managerId }, transaction: scope.Transaction).ToList();

            foreach (var role in roles)
            {
                rolesDic.Add(role.iRoleId, role.sRole);
            }

            return rolesDic;
        }

        public static List<int> GetEditedPersonRoles(int editedId)
        {
            List<int> editedPersonRoles;
            using (var scope = ConnectionScope.Get())
                editedPersonRoles = scope.Connection.Query<int>(@"
                    SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @EditedId AND liRolePersonIncludedRoleId IS NULL",
            new { EditedId = editedId }, transaction: scope.Transaction).ToList();

            return editedPersonRoles;
        }

        public void AddPersonToGroup(int personId, int roleId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var map =
               @"               
                   SELECT P.sPerson, ISNULL(P.sPersonLogin, P.SamAccountName) sPersonLogin, R.sRole
                    FROM tRole R
                    LEFT JOIN tPerson P ON P.iPersonId = @PersonId
                   WHERE iRoleId=@RoleId
                    AND bRoleEveryone=0
                    AND RoleBehaviorId <> @registeredUsers
                    AND NOT EXISTS(SELECT * FROM tRolePerson WHERE liRolePersonRoleId=@RoleId AND liRolePersonPersonId=@PersonId)";

                var groupName = scope.Connection.Query(map, new { roleId = roleId, personId = personId, registeredUsers = RoleBehaviorId.RegisteredUsers }, transaction: scope.Transaction);

                if (groupName.Count() != 0)
                {
                    var userProperties = new Dictionary<string, string>();

                    userProperties.Add("Group/person", groupName.First().sPerson + " (" + groupName.First().sPersonLogin + ")");
                    userProperties.Add("Group name", groupName.First().sRole);
                    API.Common.AuditLog.LogAuditRecord(MessageType.AddingPersonToGroup, userProperties);
                }

                scope.Connection.Execute(@"
                    INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId)
                    SELECT iRoleId, @PersonId
                    FROM tRole
                    WHERE iRoleId=@RoleId
                    AND bRoleEveryone=0
                    AND RoleBehaviorId <> @registeredUsers
                    AND NOT EXISTS(SELECT * FROM tRolePerson WHERE liRolePersonRoleId=@RoleId AND liRolePersonPersonId=@PersonId)",
                    new { personId = personId, roleId = roleId, registeredUsers = RoleBehaviorId.RegisteredUsers }, transaction: scope.Transaction);
                              }
        }

        public void RemovePersonFromGroup(int personId, int roleId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var map =
               @"               
                   SELECT P.sPerson, ISNULL(P.sPersonLogin, P.SamAccountName) sPersonLogin, R.sRole
                    FROM tRolePerson RP
                    LEFT JOIN tPerson P ON P.iPersonId = RP.liRolePersonPersonId
                    LEFT JOIN tRole R ON R.iRoleId = RP.liRolePersonRoleId
                   WHERE liRolePersonRoleId=@RoleId AND liRolePersonPersonId=@PersonId AND liRolePersonIncludedRoleId IS NULL
                    AND NOT EXISTS (SELECT * FROM tRolePerson AS rp INNER JOIN tRole AS r ON r.iRoleId=rp.liRolePersonRoleId WHERE rp.liRolePersonRoleId=@RoleId
                    AND liRolePersonPersonId=@PersonId AND r.RoleBehaviorId = @registeredUsers)";

                var groupName = scope.Connection.Query(map, new { roleId = roleId, personId = personId, registeredUsers = RoleBehaviorId.RegisteredUsers }, transaction: scope.Transaction);

                if (groupName.Count() != 0)
                {
                    var userProperties = new Dictionary<string, string>();

                    userProperties.Add("Group/person", groupName.First().sPerson + " (" + groupName.First().sPersonLogin + ")");
                    userProperties.Add("Group name", groupName.First().sRole);
                    API.Common.AuditLog.LogAuditRecord(MessageType.RemovingPersonFromGroup, userProperties);
                }

                scope.Connection.Execute(@"
                    DELETE FROM tRolePerson
                    WHERE liRolePersonRoleId=@RoleId AND liRolePersonPersonId=@PersonId AND liRolePersonIncludedRoleId IS NULL
                    AND NOT EXISTS (SELECT * FROM tRolePerson AS rp INNER JOIN tRole AS r ON r.iRoleId=rp.liRolePersonRoleId WHERE rp.liRolePersonRoleId=@RoleId
                    AND liRolePersonPersonId=@PersonId AND r.RoleBehaviorId = @registeredUsers)",
                    new { personId = personId, roleId = roleId, registeredUsers = RoleBehaviorId.RegisteredUsers }, transaction: scope.Transaction);
            }
        }

        public bool Popup { get; set; }       

        private void LogChange(string personName, int personId, string propertyName, string originalValue, string newValue)
        {
            var userProperties = new List<KeyValuePair<string, string>>(4);

            userProperties.Add(new KeyValuePair<string, string>("Name", personName));
            userProperties.Add(new KeyValuePair<string, string>("ID", personId.ToString()));
            userProperties.Add(new KeyValuePair<string, string>("Property name", propertyName));
            userProperties.Add(new KeyValuePair<string, string>("Original value", originalValue));
            userProperties.Add(new KeyValuePair<string, string>("New value", newValue));

            using (var scope = ConnectionScope.Get())
                scope.AddNotification(new Infrastructure.Data.DelayedNotification.Notification(() =>
                {
                    API.Common.AuditLog.LogAuditRecord(MessageType.UserRecordChange, userProperties);
                }));
        }

        private void FindChangesAndLog()
        {
            var originalPerson = Get(iPersonId);

            if (sPersonLogin != originalPerson.sPersonLogin)
            {
                LogChange(originalPerson.sPerson, iPersonId, nameof(sPersonLogin), originalPerson.sPersonLogin, sPersonLogin);
            }

            if (sPerson != originalPerson.sPerson)
            {
                LogChange(originalPerson.sPerson, iPersonId, nameof(sPerson), originalPerson.sPerson, sPerson);
            }

            if (sPersonEmail != originalPerson.sPersonEmail)
            {
                LogChange(originalPerson.sPerson, iPersonId, nameof(sPersonEmail), originalPerson.sPersonEmail, sPersonEmail);
            }

            if (sPersonPhone != originalPerson.sPersonPhone)
            {
                LogChange(originalPerson.sPerson, iPersonId, nameof(sPersonPhone), originalPerson.sPersonPhone, sPersonPhone);
            }

            if (sPersonMobile != originalPerson.sPersonMobile)
            {
                LogChange(originalPerson.sPerson, iPersonId, nameof(sPersonMobile), originalPerson.sPersonMobile, sPersonMobile);
            }

            if (sPersonDepartment != originalPerson.sPersonDepartment)
            {
                LogChange(originalPerson.sPerson, iPersonId, nameof(sPersonDepartment), originalPerson.sPersonDepartment, sPersonDepartment);
            }

            if (sPersonWorkPosition != originalPerson.sPersonWorkPosition)
            {
                LogChange(originalPerson.sPerson, iPersonId, nameof(sPersonWorkPosition), originalPerson.sPersonWorkPosition, sPersonWorkPosition);
            }

            if (liPersonManagerPersonId != originalPerson.liPersonManagerPersonId)
            {
                LogChange(originalPerson.sPerson, iPersonId, nameof(liPersonManagerPersonId), originalPerson.liPersonManagerPersonId.ToString(), liPersonManagerPersonId.ToString());
            }
        }

        /// <summary>
        /// Ulozi person uzivatele do db (insert/update podle id)
        /// </summary>
        public void Execute()
        {
            if (Password == null) Password = "";
            sPersonPswd = PortalLibs.WebPerson.CalculateSha1(Password);
            PersonBehaviorId = 1;

            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                if (iPersonId != 0) // Editace existujiciho uzivatele
                {
                    FindChangesAndLog();

                    scope.Connection.Execute(@"
                    UPDATE tPerson SET sPersonLogin = @PersonLogin,
                    sPerson = @PersonName,
                    sPersonEmail = @PersonEmail, 
                    sPersonPhone = @PersonPhone, 
                    sPersonMobile = @PersonMobile,
                    sPersonDepartment = @PersonDepartment, 
                    sPersonWorkPosition = @PersonWorkPosition,
                    liPersonManagerPersonId = @PersonManagerPersonId
                    WHERE iPersonId = @PersonId",
                        new
                        {
                            PersonLogin = sPersonLogin,
                            PersonName = sPerson,
                            PersonEmail = sPersonEmail,
                            PersonPhone = sPersonPhone,
                            PersonMobile = sPersonMobile,
                            PersonDepartment = sPersonDepartment,
                            PersonWorkPosition = sPersonWorkPosition,
                            PersonManagerPersonId = liPersonManagerPersonId,
                            PersonId = iPersonId
                        },
                        transaction: scope.Transaction);
                }
                else //pridani noveho uzivatele
                {
                    if (liPersonManagerPersonId > 0)
                        liAccountId = GetPerson(liPersonManagerPersonId.Value).liAccountId;


                    dPersonCreated = DateTime.UtcNow;
                    scope.Connection.Insert<tPerson>(this, scope.Transaction);

                    //pokud je zalozen uzivatel, tak je vytvoren v DB rezimu a je mu priraazeno vypocitane clenstvi ve vsech uzivatelskych skupinach
                    scope.Connection.Query<int>(@"
insert into tRolePerson (liRolePersonRoleId,liRolePersonPersonId)
    select r.iRoleId, @personId 
    from tRole r
    where r.RoleBehaviorId = @registeredUsers", new { personId = iPersonId, registeredUsers = RoleBehaviorId.RegisteredUsers }, transaction: scope.Transaction);

                    tRole.RolePersonIncluded_Grow();

                    //logovani zalozeni noveho uzivatele
                    var userProperties = new List<KeyValuePair<string, string>>(4);
                    userProperties.Add(new KeyValuePair<string, string>("Name", sPerson));
                    userProperties.Add(new KeyValuePair<string, string>("Email", sPersonEmail));
                    userProperties.Add(new KeyValuePair<string, string>("Login", sPersonLogin));
                    userProperties.Add(new KeyValuePair<string, string>("ID", iPersonId.ToString()));

                    scope.AddNotification(new Infrastructure.Data.DelayedNotification.Notification(() =>
                    {
                        API.Common.AuditLog.LogAuditRecord(MessageType.UserCreatingInDbMode, userProperties);
                    }));
                }

                //Uzivatelske skupiny pro pridani a odebrani clenu
                if (RolesCheckBoxes != null)
                {
                    foreach (var item in RolesCheckBoxes)
                    {
                        List<int> editedPersonRoles = GetEditedPersonRoles(iPersonId);
                        if (item.isChecked == true && !editedPersonRoles.Contains(item.iRoleId))
                        {
                            AddPersonToGroup(iPersonId, item.iRoleId);
                        }
                        else if (item.isChecked == false && editedPersonRoles.Contains(item.iRoleId))
                        {
                            RemovePersonFromGroup(iPersonId, item.iRoleId);
                        }

                    }

                    scope.Connection.Execute("spUpdateHdSectionRightsCache", transaction: scope.Transaction, commandType: CommandType.StoredProcedure);
                }


                scope.Connection.Execute("spUpdatePersonManager", transaction: scope.Transaction, commandType: CommandType.StoredProcedure);

                scope.CommitTransaction();
            }
        }
    }
}
