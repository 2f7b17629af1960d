using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// The outgoing mail server: the single row of tSmtp. AuthType is a SmtpAuthType; with OAuth
    /// the login holds the mailbox address and ClientSecret the application's secret.
    /// </summary>
    [Table("dbo.tSmtp")]
    public class tSmtp
    {
        public virtual string sSmtpAddress { get; set; }
        public virtual int AuthType { get; set; }
        public virtual string sSmtpLogin { get; set; }
        public virtual string sSmtpPswd { get; set; }
        public virtual string ClientSecret { get; set; }
    }

    /// <summary>
    /// How the outgoing mail server is signed in to (tSmtp.AuthType).
    /// </summary>
    public enum SmtpAuthType
    {
        BasicAuthentication = 0,
        IntegratedAuthentication = 1,
        OAuth = 2,
    }
}
