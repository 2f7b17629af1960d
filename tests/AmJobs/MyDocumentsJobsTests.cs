using System.Web.Mvc;
using Dapper;
using Mimerex.PortalLibs;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>Signing a handover document (Controllers/AM/MyDocumentsController).</summary>
    public class MyDocumentsJobsTests
    {
        [Fact]
        public void DocumentIsSignedOnlyWithThePersonsPasswordWhenTheSettingsAskForIt()
        {
            using (var db = AmRows.Open())
            {
                string login = AmRows.Person(db, "receiver");
                int personId = AmRows.PersonId(db, login);
                db.Execute("update tPerson set sPersonPswd = @hash where iPersonId = @personId", new { hash = WebPerson.CalculateSha1("secret"), personId });
                int documentId = db.ExecuteScalar<int>("insert into tblDocument (lintDocumentKindId, Name, CreatedDate) values (2, 'Handover', GETUTCDATE()); select cast(SCOPE_IDENTITY() as int)");
                db.Execute("update TransferConfirmAlertConfig set RequireUserAuthentication = 1");
                try
                {
                    using (var web = new WebRequest(login))
                    {
                        Assert.Equal(false, ((JsonResult)web.Controller<MyDocumentsController>("Sign").Sign(documentId, "wrong")).Data);
                        Assert.Null(db.ExecuteScalar<int?>("select SignPersonId from tblDocument where id = @documentId", new { documentId }));

                        Assert.Equal(true, ((JsonResult)web.Controller<MyDocumentsController>("Sign").Sign(documentId, "secret")).Data);
                        Assert.Equal(personId, db.ExecuteScalar<int?>("select SignPersonId from tblDocument where id = @documentId and SignDate is not null", new { documentId }));
                    }
                }
                finally
                {
                    db.Execute("update TransferConfirmAlertConfig set RequireUserAuthentication = 0");
                }
            }
        }

        [Fact]
        public void MyDocumentsOpenThePersonsDetailOnTheDocumentsTab()
        {
            using (var web = new WebRequest())
            {
                var redirect = (RedirectToRouteResult)web.Controller<MyDocumentsController>("Index").Index();
                var detail = (ViewResult)web.Controller<PersonController>("Detail").Detail(null, (string)redirect.RouteValues["tab"]);
                Assert.Equal("documents", ((PersonDetailModel)detail.Model).Tab);
            }
        }
    }
}
