/*
 * Describes one role's membership in both directions. Users lists what the role directly contains:
 * people with IsGroup 0 and member roles with IsGroup 1, together in one name-sorted list. Groups
 * lists the names of roles that contain this role.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class GroupMembers
    {
        public const string _usersIco = "";
        public const string _groupIco = "";

        public List<string> Groups { get; set; }
        public List<Members> Users { get; set; }

        public static GroupMembers Get(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var members = new GroupMembers();
                // People count only when their link has no liRolePersonIncludedRoleId, they are
                // not removed and not hidden. Login falls back to SamAccountName when sPersonLogin
                // is null. Member roles get an empty login and a null portrait hash. Sorting
                // treats a null name as empty text.
                members.Users = scope.Connection.Query<Members>(@"
SELECT [Name],[IsGroup], [Login], [Id], [PersonPortraitHash] FROM 
	(select 
	0 as IsGroup,
    p.sPerson as Name,
    isnull(p.sPersonLogin, p.SamAccountName) as Login,
     p.iPersonId as Id, 
     p.PersonPortraitHash as PersonPortraitHash
	 from 
    (tRolePerson as rp 
	inner join tRole as r on r.iRoleId=rp.liRolePersonRoleId) 
	inner join tPerson as p on p.iPersonId=rp.liRolePersonPersonId 
		where rp.liRolePersonRoleId=@RoleId 
		  and rp.liRolePersonIncludedRoleId is null 
		  and p.dPersonRemoved is null 
		  and p.bHidden=0
union all
	select 
		1 as IsGroup,
		rmember.sRole as Name,
		'' as Login,
        rmember.iRoleId as Id, 
        null as PersonPortraitHash
	from tRoleRole as rr 
		inner join tRole as r on r.iRoleId=rr.liRoleRoleRoleId 
		inner join tRole as rmember on rmember.iRoleId=rr.liRoleRoleMemberRoleId 
	where rr.liRoleRoleRoleId=@RoleId) GC   ORDER BY CONVERT(nvarchar(255),ISNULL([Name],''))", new { RoleId = id }, scope.Transaction).ToList();
                // This is the opposite direction from Users: roles whose member list contains this
                // role.
                members.Groups = scope.Connection.Query<string>(@"
select r.sRole from tRoleRole as rr inner join tRole as r on r.iRoleId=rr.liRoleRoleRoleId where rr.liRoleRoleMemberRoleId=@RoleId", new { RoleId = id }, scope.Transaction).ToList();
                return members;
            }
        }

        /// <summary>
        /// One row shape for both kinds of member. IsGroup tells whether Id is a person id or a
        /// role id.
        /// </summary>
        public class Members
        {
            public string Name { get; set; }
            public string Login { get; set; }
            public int Id { get; set; }
            public string PersonPortraitHash { get; set; }
            public bool IsGroup { get; set; }
        }
    }
}
