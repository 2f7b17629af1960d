/*
 * Queues callbacks and runs them in order once no database transaction is active.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data
{
    public class DelayedNotification
    {
        public delegate void Notification();

        private List<Notification> _delayedNotifications;

        public DelayedNotification()
        {
            _delayedNotifications = new List<Notification>();
        }

        public void Add(Notification notification)
        {
            _delayedNotifications.Add(notification);
        }

        public void Send()
        {
            using (var scope = ConnectionScope.Get())
            {
                // While a transaction is still open, Send returns before the try block, so the
                // queued notifications are neither run nor cleared.
                if (scope.Transaction != null)
                { return; }

                try
                {
                    foreach (var n in _delayedNotifications)
                    {
                        n.Invoke();
                    }
                }
                finally
                {
                    // The queue is cleared even if a callback throws, and any callbacks after the
                    // failing one are then dropped without running.
                    _delayedNotifications.Clear();
                }
            }
        }

        public void Clear()
        {
            _delayedNotifications.Clear();
        }
    }
}
