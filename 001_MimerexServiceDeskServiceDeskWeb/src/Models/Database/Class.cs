/*
 * Maps rows of dbo.tblClass through Dapper.Contrib and gives names to the fixed class ids stored
 * in that table. Code can then compare an integer class id with ClassCode members instead of bare
 * numbers. Each row object carries the class id, a bComputer flag and an optional default template
 * node id. The nested enum holds no state and ties no call order to the mapped properties.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{

    [Table("dbo.tblClass")]
    public class Class
    {
        public virtual bool bComputer { get; set; }
        /// <summary>
        /// Nullable, so a class row may have no default template node.
        /// </summary>
        public virtual int? DefaultObjectTemplateNodeId { get; set; }

        public virtual int intClassId { get; set; }

        /// <summary>
        /// These IDs refer to values in table tblClass
        /// </summary>
        public enum ClassCode
        {
            /// <summary>
            /// Every member has an explicit number because the values must match ids stored in
            /// tblClass. Reordering members changes nothing, but editing a number breaks that
            /// match.
            /// </summary>
            clcGeneralObject = 1,
            clcSpecObjTrash = 2,
            clcSpecObjTemplate = 3,
            clcSpecObjPropTabs = 4,
            clcComputer = 5,
            clcComputerSet = 6,
            clcUser = 7,
            clcHDD = 8,
            clcCDROM = 9,
            clcFDD = 10,
            clcGraphicCard = 11,
            clcProcessor = 12,
            clcNetworkCard = 13,
            clcKeyboard = 14,
            clcMainboard = 15,
            clcModem = 16,
            clcMonitor = 17,
            clcMouse = 18,
            clcRAM = 19,
            clcMediaCard = 20,
            clcPrinter = 21,
            clcUPS = 22,
            clcTape = 23,
            clcScanner = 24,
            clcJoystick = 25,
            clcFlashDisk = 26,
            clcBluetooth = 27,
            clcSCSIController = 28,
            clcFoundComputersFolder = 29,
            clcFolder = 30,
            clcScrappedFolder = 31,
            clcAutoloadFolder = 32,
            clcImportedObjects = 33,
            clcADImportedObjects = 34,
            clcDivision = 35,
            clcUnioin = 36,
            clcDepartment = 37,
            clcWorkplace = 38,
            clcConcern = 39,
            clcSection = 40,
            clcCentre = 41,
            clcStore = 42,
            clcObjectModels = 43,
            /// <summary>
            /// The numbering jumps from 43 to 51, so 44 through 50 have no member, and a cast of
            /// such an id gives an unnamed enum value.
            /// </summary>
            clcOrganization = 51,
            clcFirstUserClass = 5000
        }
    }
}
