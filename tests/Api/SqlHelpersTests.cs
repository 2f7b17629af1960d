using Mimerex.API.Utils;
using Xunit;

namespace Mimerex.Tests.Api
{
    public class SqlHelpersTests
    {
        [Fact]
        public void EveryWordMustOccurInSomeColumnAndTextCannotLeaveTheLiteral()
        {
            string condition = SqlHelpers.FTSBuildCondition("printer o'neil", new[] { "a.sAct", "a.mActNotice" }, " OR 1 = 2");

            Assert.Equal(
                "(a.sAct COLLATE Latin1_General_CI_AI LIKE N'%printer%' ESCAPE '\\' OR a.mActNotice COLLATE Latin1_General_CI_AI LIKE N'%printer%' ESCAPE '\\')"
                + " AND (a.sAct COLLATE Latin1_General_CI_AI LIKE N'%o''neil%' ESCAPE '\\' OR a.mActNotice COLLATE Latin1_General_CI_AI LIKE N'%o''neil%' ESCAPE '\\')"
                + " OR 1 = 2",
                condition);
            Assert.Equal("1 = 0", SqlHelpers.FTSBuildCondition("  ", new[] { "x" }));
        }
    }
}
