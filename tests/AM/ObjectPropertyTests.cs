using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.AM.Exceptions;
using Mimerex.API.AM.Repository;
using Xunit;

namespace Mimerex.Tests.AM
{
    /// <summary>
    /// Database tests of the AM API, through the application's database context (TestDb).
    /// </summary>
    public class ObjectPropertyTests
    {
        public ObjectPropertyTests()
        {
            TestDb.UseContext();
        }

        private static SqlConnection Open()
        {
            var connection = new SqlConnection(TestDb.ConnectionString);
            connection.Open();
            return connection;
        }

        private static (int nodeId, int kindId, string kindName) NewObjectAndKind(SqlConnection connection, bool unique)
        {
            string kindName = "TestKind" + Guid.NewGuid().ToString("N");
            int kindId = connection.ExecuteScalar<int>("insert into tblKind (txtName, KindDataTypeId, bolUnique) values (@kindName, 1, @unique); select cast(SCOPE_IDENTITY() as int)", new { kindName, unique = unique ? 1 : 0 });
            int nodeId = connection.ExecuteScalar<int>("insert into tblNode (lintClassId, txtName) values (100, 'test object'); select cast(SCOPE_IDENTITY() as int)");
            return (nodeId, kindId, kindName);
        }

        [Fact]
        public void PropertyValueIsWrittenAndReadBack()
        {
            using (var connection = Open())
            {
                var (nodeId, kindId, kindName) = NewObjectAndKind(connection, false);

                Mimerex.API.AM.ObjectProperty.Update(1, nodeId, new Dictionary<string, string> { { kindName, "first" } }, false);
                Mimerex.API.AM.ObjectProperty.Update(1, nodeId, new Dictionary<string, string> { { kindName, "second" } }, false);

                Assert.Equal(new[] { "second" }, connection.Query<string>("select txtValue from tblProperty where lintNodeId = @nodeId and lintKindId = @kindId", new { nodeId, kindId }));
            }
        }

        [Fact]
        public void UniqueValueHeldByAnotherObjectIsRefused()
        {
            using (var connection = Open())
            {
                var (nodeId, _, kindName) = NewObjectAndKind(connection, true);
                int otherId = connection.ExecuteScalar<int>("insert into tblNode (lintClassId, txtName) values (100, 'other'); select cast(SCOPE_IDENTITY() as int)");
                Mimerex.API.AM.ObjectProperty.Update(1, nodeId, new Dictionary<string, string> { { kindName, "SN-1" } }, false);

                Assert.Throws<PropertyValueViolatesUniquenessException>(() =>
                    Mimerex.API.AM.ObjectProperty.Update(1, otherId, new Dictionary<string, string> { { kindName, "SN-1" } }, false));
            }
        }

        [Fact]
        public void SequenceGivesNumbersInTurnKeepingTheirWidth()
        {
            using (var connection = Open())
            {
                int sequenceId = connection.ExecuteScalar<int>("insert into tblIdSeq (sName, txtPrefix, NextNumber, txtSuffix, bUse) values ('test', 'INV-', '0099', '/A', 1); select cast(SCOPE_IDENTITY() as int)");
                var repository = new ObjectPropertyRepository();

                Assert.Equal("INV-0099/A", repository.GetNextSeqValue(sequenceId));
                Assert.Equal("INV-0100/A", repository.GetNextSeqValue(sequenceId));
            }
        }
    }
}
