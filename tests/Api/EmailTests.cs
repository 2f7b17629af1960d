using System;
using System.IO;
using System.Linq;
using Dapper;
using Mimerex.API.Common;
using Mimerex.Context;
using Xunit;

namespace Mimerex.Tests.Api
{
    public class EmailTests
    {
        public EmailTests()
        {
            TestDb.UseContext();
        }

        [Fact]
        public void QueuedMessageGoesToTheMailServerFromTheStandardSender()
        {
            string pickup = Path.Combine(Path.GetTempPath(), "apicommon-mail-" + Guid.NewGuid().ToString("N"));
            Rebex.Net.Smtp.PickupDirectory = pickup;
            using (var scope = MimerexContext.GetConnectionScope())
            {
                scope.Connection.Execute("DELETE FROM tSmtp; INSERT INTO tSmtp (sSmtpAddress, AuthType) VALUES ('mail.example.test:2525', 0)", null, scope.Transaction);
            }
            DbProperty.MimerexStandardSenderAddress = "desk@example.test";

            var message = new Rebex.Mail.MailMessage { Subject = "Queued", BodyText = "body" };
            message.To.Add("user@example.test");
            Email.Queue(message);

            string sent = File.ReadAllText(Directory.GetFiles(pickup).Single());
            Assert.Contains("Subject: Queued", sent);
            Assert.Contains("desk@example.test", sent);
            Directory.Delete(pickup, true);
        }
    }
}
