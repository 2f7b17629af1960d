/*
 * Column kinds for the form editor, with None as the zero default.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor
{
    public enum ColumnType
    {
        None = 0,
        System = 1,
        Mandatory = 2,
        Common = 3,
        OnlyFormColumn = 4,
        FormSection = 5,
        TextBlock = 6
    }
}
