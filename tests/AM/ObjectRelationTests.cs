using System;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.AM.Exceptions;
using Xunit;

namespace Mimerex.Tests.AM
{
    public class ObjectRelationTests
    {
        public ObjectRelationTests()
        {
            TestDb.UseContext();
        }

        [Fact]
        public void RepeatedOrCyclicRelationIsRefusedAndNegativeTypeSwapsTheEnds()
        {
            using (var connection = new SqlConnection(TestDb.ConnectionString))
            {
                connection.Open();
                int typeId = connection.ExecuteScalar<int>("insert into NodeRelationType (BeginName, EndName, Directional, Cyclic, OneToMany, NodeRelationTypeBehaviorId) values ('uses', 'is used by', 1, 0, 0, 3); select cast(SCOPE_IDENTITY() as int)");
                int a = connection.ExecuteScalar<int>("insert into tblNode (lintClassId, txtName) values (100, 'a'); select cast(SCOPE_IDENTITY() as int)");
                int b = connection.ExecuteScalar<int>("insert into tblNode (lintClassId, txtName) values (100, 'b'); select cast(SCOPE_IDENTITY() as int)");

                int relationId = Mimerex.API.AM.ObjectRelation.Create(a, b, -typeId, 1, 0);

                Assert.Equal(b, connection.ExecuteScalar<int>("select BeginNodeId from NodeRelation where id = @relationId", new { relationId }));
                Assert.Throws<ObjectRelationConditionViolatedException>(() => Mimerex.API.AM.ObjectRelation.Create(b, a, typeId, 1, 0));
                Assert.Throws<ObjectRelationConditionViolatedException>(() => Mimerex.API.AM.ObjectRelation.Create(a, b, typeId, 1, 0));
            }
        }
    }
}
