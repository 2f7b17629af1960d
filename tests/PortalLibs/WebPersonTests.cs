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
    }
}
