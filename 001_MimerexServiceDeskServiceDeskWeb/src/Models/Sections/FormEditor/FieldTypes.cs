/*
 * Field value kinds numbered from 1 to 6, so zero matches none of them.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor
{
    public enum FieldTypes
    {
        Number = 1,
        Text = 2,
        DateTime = 3,
        Choice = 4,
        Date = 5,
        User = 6
    }
}
