namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public enum SmtpAuthType
    {
    }
}
