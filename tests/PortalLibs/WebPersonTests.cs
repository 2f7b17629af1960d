using Microsoft.Data.SqlClient;
using Mimerex.PortalLibs;
using Xunit;

namespace Mimerex.Tests.PortalLibs
{
    public class WebPersonTests
    {
        [Fact]
        public void TheAdministratorSignsInWithHisPasswordOnly()
        {
            using (var connection = new SqlConnection(TestDb.ConnectionString))
            {
                connection.Open();
                int id = WebPerson.AuthorizeUser(connection, null, "ADMIN", out bool adUser);
                Assert.True(id > 0);
                Assert.False(adUser);
                Assert.True(WebPerson.CheckPassword(id, "admin", connection, null));
                Assert.False(WebPerson.CheckPassword(id, "wrong", connection, null));
                Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeUser(connection, null, "nobody", out adUser));
            }
        }

        [Fact]
        public void AnApplicationAccountIsAuthorizedWithItsPasswordOnly()
        {
            using (var connection = new SqlConnection(TestDb.ConnectionString))
            {
                connection.Open();
                var insert = new SqlCommand("INSERT INTO tPerson (sPerson, sPersonLogin, sPersonPswd, App) VALUES ('Test application', 'test-app', @password, 1)", connection);
                insert.Parameters.AddWithValue("@password", WebPerson.CalculateSha1("app-secret"));
                insert.ExecuteNonQuery();
                try
                {
                    Assert.True(WebPerson.AuthorizeApp(connection, null, "Test-App", "app-secret") > 0);
                    Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeApp(connection, null, "test-app", "wrong"));
                    Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeApp(connection, null, "admin", "admin"));
                }
                finally
                {
                    new SqlCommand("DELETE FROM tPerson WHERE sPersonLogin = 'test-app'", connection).ExecuteNonQuery();
                }
            }
        }
    }
}
