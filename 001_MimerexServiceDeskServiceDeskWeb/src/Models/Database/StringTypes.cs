namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Ids of the texts in tString (tString.GetString/SetString): the form, the notification subject
    /// and the notification body of the web based asset check.
    /// </summary>
    public static class StringTypes
    {
        public const int WbAcFormText = 76;
        public const int WbAcNotificationSubject = 77;
        public const int WbAcNotificationBody = 78;
    }
}
