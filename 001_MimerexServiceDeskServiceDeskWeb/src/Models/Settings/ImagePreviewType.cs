/*
 * Two image preview kinds, and AdministrationMainPage is 0, the default value.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public enum ImagePreviewType
    {
        AdministrationMainPage = 0,
        Attachments = 1
    }
}
