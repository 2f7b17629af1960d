/*
 * Nine availability states numbered implicitly from 0, so inserting a member shifts every later
 * value.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users
{
    public enum PresenceAvailability
    {
        Available,
        AvailableIdle,
        Away,
        BeRightBack,
        Busy,
        BusyIdle,
        DoNotDisturb,
        Offline,
        PresenceUnknown
    }
}
