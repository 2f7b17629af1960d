using Microsoft.Data.SqlClient;
using Xunit;

namespace Mimerex.Tests.Core
{
    public class GarteMexTests
    {
        [Fact]
        public void CheckDbVersionAcceptsTheRequiredVersionOnly()
        {
            using (var connection = new SqlConnection(TestDb.ConnectionString))
            {
                connection.Open();
                Assert.True(GarteMex.CheckDbVersion(connection, out string message));
                Assert.Equal("", message);

                new SqlCommand("UPDATE tDb SET Version = '111'", connection).ExecuteNonQuery();
                try
                {
                    Assert.False(GarteMex.CheckDbVersion(connection, out message));
                    Assert.Equal("Error: Database is version 111, program requires version " + GarteMex.CurrentGarteMex, message);
                }
                finally
                {
                    var restore = new SqlCommand("UPDATE tDb SET Version = @version", connection);
                    restore.Parameters.AddWithValue("@version", GarteMex.CurrentGarteMex);
                    restore.ExecuteNonQuery();
                }
            }
        }
    }
}
