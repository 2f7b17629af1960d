/*
 * Kinds of section field values, numbered from one, so zero matches no member.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    public enum FieldTypes
    {
        Number = 1,
        Text = 2,
        Date = 3,
        Choice = 4
    }
}
