/*
 * Holds on/off settings for the hardware traits used to identify a computer, each with a Show
 * flag. Save sends them to the computer identification service after forcing the monitor setting
 * off when the database property does not allow it.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM
{
    public class ComputerIdentificationModel
    {
        public IdentificationValuesModel ComputerName { get; set; }
        public IdentificationValuesModel ComputerSerialNumber { get; set; }
        public IdentificationValuesModel HardDisk { get; set; }
        public IdentificationValuesModel NetworkCard { get; set; }
        public IdentificationValuesModel Baseboard { get; set; }
        public IdentificationValuesModel Monitor { get; set; }

        public ComputerIdentificationModel()
        {
            // By default only the computer name starts enabled, and only the name and the serial
            // number start shown.
            ComputerName = new IdentificationValuesModel(true, true);
            ComputerSerialNumber = new IdentificationValuesModel(false, true);
            HardDisk = new IdentificationValuesModel(false, false);
            NetworkCard = new IdentificationValuesModel(false, false);
            Baseboard = new IdentificationValuesModel(false, false);
            Monitor = new IdentificationValuesModel(false, false);
        }

        public void Save()
        {
            IComputerIdentificationService computerIdentificationService = new ComputerIdentificationService();
            // When the monitor serial property is off, a submitted true is discarded here, so in
            // that case the service always receives false for Monitor.
            if (!DbProperty.AM_ShowIdentificationByMonitorSerialNumber)
                Monitor.Value = false;
            computerIdentificationService.Save(this);
        }
    }

    public class IdentificationValuesModel
    {
        public bool Value { get; set; }
        public bool Show { get; set; }

        /// <summary>
        /// Takes both flags so that each trait's defaults are set in one call.
        /// </summary>
        public IdentificationValuesModel(bool value, bool show)
        {
            Value = value;
            Show = show;
        }
    }
}
