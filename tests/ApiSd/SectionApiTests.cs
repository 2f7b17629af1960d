using System;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Xunit;

namespace Mimerex.Tests.ApiSd
{
    /// <summary>
    /// Section rights inheritance: a section that inherits has its parent's team and follows the
    /// parent's changes; once it stops inheriting it keeps its own.
    /// </summary>
    public class SectionApiTests
    {
        [Fact]
        public void InheritingSectionFollowsItsParentsRights()
        {
            TestDb.UseContext();
            int parentId, childId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
            {
                parentId = c.ExecuteScalar<int>("INSERT INTO tHdSection (sHdSection) VALUES ('Parent'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                childId = c.ExecuteScalar<int>("INSERT INTO tHdSection (sHdSection, liHdSectionParentHdSectionId) VALUES ('Child', @parentId); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { parentId });
            }
            Func<int, int[]> solvers = sectionId =>
            {
                using (var c = new SqlConnection(TestDb.ConnectionString))
                    return c.Query<int>("SELECT liHdSectionRightsPersonId FROM tHdSectionRights WHERE liHdSectionRightsHdSectionId = @sectionId AND bHdSectionRightsSolver = 1 ORDER BY 1",
                        new { sectionId }).ToArray();
            };

            Section.AddRight(new tHdSectionRights { liHdSectionRightsHdSectionId = parentId, liHdSectionRightsPersonId = 1, bHdSectionRightsSolver = true }, 1);
            Section.EnableInheritance(childId, true);
            Assert.True(Section.IsInheritanceEnabled(childId));
            Assert.Equal(new[] { 1 }, solvers(childId));

            Section.AddRights(new tHdSectionRights { liHdSectionRightsHdSectionId = parentId, bHdSectionRightsSolver = true }, null, new[] { 2 }, 1);
            Assert.Equal(new[] { 1, 2 }, solvers(childId));

            Section.DisableInheritance(childId, true);
            Section.DeleteAllRights(new[] { parentId }, 1);
            Assert.Equal(new[] { 1, 2 }, solvers(childId));
        }
    }
}
