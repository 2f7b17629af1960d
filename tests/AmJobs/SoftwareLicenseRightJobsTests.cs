using System.Web.Mvc;
using Dapper;
using Mimerex.API.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>Who may manage software licences (Controllers/Admin/SoftwareLicenseRightController).</summary>
    public class SoftwareLicenseRightJobsTests
    {
        [Fact]
        public void RightToModifyLicencesWithoutOrganizationLetsThePersonManageThoseOnlyUntilRemoved()
        {
            using (var db = AmRows.Open())
            {
                string login = AmRows.Person(db, "licman");
                int personId = AmRows.PersonId(db, login);
                int productId = db.ExecuteScalar<int>("insert into tblProduct (txtName) values ('Viewer'); select cast(SCOPE_IDENTITY() as int)");
                int organizationId = AmRows.Node(db, "Branch");
                int unassigned = db.ExecuteScalar<int>("insert into tblLicHist (lintProductId, LicKindId, LicTypeId, LicenseCount, dteDate) values (@productId, 1, 1, 1, GETUTCDATE()); select cast(SCOPE_IDENTITY() as int)", new { productId });
                int ofBranch = db.ExecuteScalar<int>("insert into tblLicHist (lintProductId, OrganizationNodeId, LicKindId, LicTypeId, LicenseCount, dteDate) values (@productId, @organizationId, 1, 1, 1, GETUTCDATE()); select cast(SCOPE_IDENTITY() as int)", new { productId, organizationId });

                using (var web = new WebRequest())
                {
                    var controller = web.Controller<SoftwareLicenseRightController>("Edit");
                    Assert.Contains(Localization.FieldIsMandatory2, web.Html(controller, controller.Edit(new SoftwareLicenseRightModel { IsPerson = true, Modify = true })));
                    controller.ModelState.Clear();
                    Assert.IsType<JsonResult>(controller.Edit(new SoftwareLicenseRightModel { MemberId = personId, IsPerson = true, Read = true, Modify = true, NodeId = 0 }));
                }

                using (var web = new WebRequest(login))
                {
                    Assert.True(License.CanUserManage(unassigned));
                    Assert.False(License.CanUserManage(ofBranch));
                }

                int rightId = db.QuerySingle<int>("select id from LicRight where PersonId = @personId", new { personId });
                using (var web = new WebRequest())
                {
                    var form = web.Controller<SoftwareLicenseRightController>("Edit");
                    Assert.Contains("value=\"" + personId + "\"", web.Html(form, form.Edit(rightId)));
                    var list = web.Controller<SoftwareLicenseSecurityController>("Index");
                    Assert.Contains("data-key=\"" + rightId + "\"", web.Html(list, list.Index()));
                    web.Controller<SoftwareLicenseRightController>("Remove").Remove(rightId.ToString());
                }

                using (var web = new WebRequest(login))
                    Assert.False(License.CanUserManage(unassigned));
            }
        }
    }
}
