using System;
using Mimerex.API.Common;
using Mimerex.Context;
using Mimerex.Context.Provider;
using Xunit;

namespace Mimerex.Tests.Api
{
    public class DbPropertyTests
    {
        public DbPropertyTests()
        {
            TestDb.UseContext();
        }

        [Fact]
        public void SettingsAreReadBackAsStored()
        {
            var lastUpdate = new DateTime(2024, 5, 6, 7, 8, 9);
            DbProperty.ServiceDesk_UserCount_LastUpdate = lastUpdate;
            DbProperty.PasswordMinimumLength = 9;
            DbProperty.ServiceDesk_HtmlStyle = "font-family: Arial";
            DbProperty.WaSessionBoundToIp = true;

            Assert.Equal(lastUpdate, DbProperty.ServiceDesk_UserCount_LastUpdate);
            Assert.Equal(9, DbProperty.PasswordMinimumLength);
            Assert.Equal("font-family: Arial", DbProperty.ServiceDesk_HtmlStyle);
            Assert.True(DbProperty.WaSessionBoundToIp);

            DbProperty.WaSessionBoundToIp = false;
            Assert.False(DbProperty.WaSessionBoundToIp);
        }
    }
}
