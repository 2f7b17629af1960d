/*
 * Names three class-list selection modes, numbered 1, 2 and 3.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Enums
{
    public enum ClassListSelectionType { ClassList = 1, ObjectList, PropertyDefinitionClasses }

}
