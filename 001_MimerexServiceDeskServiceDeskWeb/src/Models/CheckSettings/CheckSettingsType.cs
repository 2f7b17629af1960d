/*
 * Implicit values start at zero, so an unset result reads as Error.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CheckSettings
{
    public enum CheckSettingsType
    {
        Error,
        Ok,
        Warning
    }
}
