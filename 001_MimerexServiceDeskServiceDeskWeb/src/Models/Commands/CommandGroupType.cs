/*
 * Six explicit command-group display modes; FirstCommandIsClickable is the zero default.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public enum CommandGroupType
    {
        FirstCommandIsClickable = 0,
        Rollable = 1,
        RollableWithOptions = 2,
        Normal = 3,
        CustomOption = 4,
        JustIcon = 5
    }
}
