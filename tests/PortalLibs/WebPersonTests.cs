using Microsoft.Data.SqlClient;
using Mimerex.PortalLibs;
using Xunit;

namespace Mimerex.Tests.PortalLibs
{
    public class WebPersonTests
    {
        [Fact]
        public void AuthorizeAppAcceptsTheAdministratorsPasswordOnly()
        {
            using (var connection = new SqlConnection(TestDb.ConnectionString))
            {
                connection.Open();
                Assert.True(WebPerson.AuthorizeApp(connection, null, "admin", "admin") > 0);
                Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeApp(connection, null, "admin", "wrong"));
                Assert.Equal(WebPerson.UserNotAuthorized, WebPerson.AuthorizeApp(connection, null, "nobody", "admin"));
            }
        }
    }
}
