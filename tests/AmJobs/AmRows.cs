using System;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>Rows the asset management job tests start from, written straight into the test database.</summary>
    internal static class AmRows
    {
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static SqlConnection Open()
        {
            var connection = new SqlConnection(TestDb.ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The login of a person in a role of administrators (RoleBehaviorId 2), who holds every
        /// asset management role; made once in the test database.
        /// </summary>
        public static string Administrator(SqlConnection connection)
        {
            const string login = "amadmin";
            if (connection.ExecuteScalar<int>("select count(*) from tPerson where sPersonLogin = @login", new { login }) == 0)
            {
                int personId = connection.ExecuteScalar<int>("insert into tPerson (sPerson, sPersonLogin) values ('Asset administrator', @login); select cast(SCOPE_IDENTITY() as int)", new { login });
                int roleId = connection.ExecuteScalar<int>("insert into tRole (sRole, RoleBehaviorId) values ('Administrators', 2); select cast(SCOPE_IDENTITY() as int)");
                connection.Execute("insert into tRolePerson (liRolePersonRoleId, liRolePersonPersonId) values (@roleId, @personId)", new { roleId, personId });
            }
            return login;
        }

        /// <summary>The login of a person with no role, made once in the test database.</summary>
        public static string Person(SqlConnection connection, string login)
        {
            if (connection.ExecuteScalar<int>("select count(*) from tPerson where sPersonLogin = @login", new { login }) == 0)
                connection.Execute("insert into tPerson (sPerson, sPersonLogin) values (@login, @login)", new { login });
            return login;
        }

        public static int PersonId(SqlConnection connection, string login)
        {
            return connection.QuerySingle<int>("select iPersonId from tPerson where sPersonLogin = @login", new { login });
        }

        /// <summary>An object class (tblClass).</summary>
        public static int Class(SqlConnection connection, string name = null, bool computer = false)
        {
            // The ids of users' classes follow from 5000 as ObjectTypeRepository.Insert gives them.
            int id = connection.ExecuteScalar<int>("select coalesce(max(intClassId), 4999) + 1 from tblClass where intClassId >= 5000");
            connection.Execute("insert into tblClass (intClassId, txtClass, bComputer) values (@id, @name, @computer); insert into tblDict (lintClassId, txtText) values (@id, @name)",
                new { id, name = name ?? Unique("Class"), computer = computer ? 1 : 0 });
            return id;
        }

        private static int? deviceClassId;

        /// <summary>An object (tblNode) with its ancestors and itself (tblNodeParent, as API.AM.Object writes them), by default of a class of devices.</summary>
        public static int Node(SqlConnection connection, string name, int classId = 0, int? parentId = null, bool template = false)
        {
            if (classId == 0)
                classId = deviceClassId ?? (deviceClassId = Class(connection, "Device")).Value;
            int id = connection.ExecuteScalar<int>(@"insert into tblNode (lintParentId, lintClassId, txtName, IsTemplate, IsHidden) values (@parentId, @classId, @name, @template, 0);
select cast(SCOPE_IDENTITY() as int)", new { parentId, classId, name, template = template ? 1 : 0 });
            connection.Execute(@"insert into tblNodeParent (lintNodeId, lintParentNodeId) select @id, lintParentNodeId from tblNodeParent where lintNodeId = @parentId and lintParentNodeId <> @parentId
union all select @id, @parentId where @parentId is not null
union all select @id, @id", new { id, parentId });
            return id;
        }

        /// <summary>A property definition (tblKind) of the data type (1 text, 2 date, 3 number).</summary>
        public static (int id, string name) Kind(SqlConnection connection, int dataType = 1)
        {
            string name = Unique("Kind");
            int id = connection.ExecuteScalar<int>("insert into tblKind (txtName, KindDataTypeId, bolUnique) values (@name, @dataType, 0); select cast(SCOPE_IDENTITY() as int)", new { name, dataType });
            return (id, name);
        }

        public static int Property(SqlConnection connection, int nodeId, int kindId, string value)
        {
            return connection.ExecuteScalar<int>("insert into tblProperty (lintNodeId, lintKindId, txtValue, bolInheritable) values (@nodeId, @kindId, @value, 0); select cast(SCOPE_IDENTITY() as int)", new { nodeId, kindId, value });
        }
    }
}
