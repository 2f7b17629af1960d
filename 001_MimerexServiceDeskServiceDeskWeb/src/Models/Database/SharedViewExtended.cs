/*
 * SharedView extended with the owner person's name; it declares no Table attribute of its own.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    public class SharedViewExtended : SharedView
    {
        #region properties
        public string OwnerPersonName { get; set; }
        #endregion
    }
}
