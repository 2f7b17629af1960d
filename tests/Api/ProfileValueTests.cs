using System;
using Mimerex.API.Common;
using Xunit;

namespace Mimerex.Tests.Api
{
    public class ProfileValueTests
    {
        public ProfileValueTests()
        {
            TestDb.UseContext();
        }

        [Fact]
        public void ValuesAreStoredReplacedAndDeleted()
        {
            const int personId = 424242;
            string name = "Test\\Profile\\" + Guid.NewGuid();

            ProfileValue.InsertOrUpdate(personId, name, "text", 5);
            var stored = ProfileValue.Get(personId, name, useCache: false);
            Assert.Equal("text", stored.StringValue);
            Assert.Equal(5, stored.IntValue);

            ProfileValue.SetTableDisplayMode(personId, name, false);
            Assert.False(ProfileValue.GetTableDisplayMode(personId, name));
            Assert.Equal(0, ProfileValue.Get(personId, name, useCache: false).IntValue);

            ProfileValue.Delete(name, personId);
            Assert.Null(ProfileValue.Get(personId, name));
            Assert.Null(ProfileValue.GetTableDisplayMode(personId, name));
        }
    }
}
