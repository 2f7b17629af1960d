using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Object classes (tblClass rows) that the service desk screens treat specially.
    /// </summary>
    public enum SdClassId
    {
        User = Class.ClassCode.clcUser,
        /// <summary>
        /// A device such as a smartphone: its computer is the computer-class object under it.
        /// The first row id after clcObjectModels, in the range Class.ClassCode leaves free.
        /// </summary>
        Device = 44
    }
}
