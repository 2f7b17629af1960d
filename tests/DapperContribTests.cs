using System;
using Dapper.Contrib.Extensions;
using System.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Xunit;

namespace Mimerex.Tests
{
    /// <summary>
    /// The Dapper.Contrib stand-in (stubs/Dapper.Contrib) against the SQL Server stand-in: a mapped entity of
    /// the web app is inserted, read back and updated in one transaction, which is rolled back.
    /// </summary>
    public class DapperContribTests
    {
        [Fact]
        public void EmailSignature_IsInsertedReadBackAndUpdated()
        {
            using (var connection = new SqlConnection(TestDb.ConnectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    var signature = new tEmailSignature
                    {
                        sEmailSignature = "Support",
                        mEmailSignatureText = "Kind regards",
                        EmailSignatureHtml = "<p>Kind regards</p>",
                    };

                    long id = connection.Insert(signature, transaction);

                    Assert.True(id > 0);
                    Assert.Equal(id, signature.iEmailSignatureId);
                    var read = connection.Get<tEmailSignature>(signature.iEmailSignatureId, transaction);
                    Assert.Equal("Support", read.sEmailSignature);
                    Assert.Equal("<p>Kind regards</p>", read.EmailSignatureHtml);
                    Assert.Null(read.liEmailSignaturePersonId);

                    read.sEmailSignature = "Service desk";
                    read.mEmailSignatureText = null;
                    Assert.True(connection.Update(read, transaction));

                    var updated = connection.Get<tEmailSignature>(signature.iEmailSignatureId, transaction);
                    Assert.Equal("Service desk", updated.sEmailSignature);
                    Assert.Null(updated.mEmailSignatureText);
                    Assert.Equal("<p>Kind regards</p>", updated.EmailSignatureHtml);

                    transaction.Rollback();
                }
            }
        }
    }
}
