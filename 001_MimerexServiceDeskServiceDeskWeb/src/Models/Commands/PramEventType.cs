namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// Route values of a page opened from a notification.
    /// </summary>
    public class PramEventType<T>
    {
        public T fromNotification { get; set; }

        public PramEventType(T fromNotification)
        {
            this.fromNotification = fromNotification;
        }
    }
}
