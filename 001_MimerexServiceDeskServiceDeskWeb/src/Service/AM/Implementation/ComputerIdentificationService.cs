/*
 * Maps the component classes used to identify a computer between a repository list of integer
 * class codes and a model of per-component switches. Get first sets each switch's Value from the
 * active class codes, then sets Show from the default component codes. Save rebuilds the code list
 * from the switches and writes it back through the same repository. The two methods use the same
 * code-to-switch mapping, so a code that Get reads as checked is written again by Save.
 */
using System.Collections.Generic;
using System.Linq;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.Class;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class ComputerIdentificationService: IComputerIdentificationService
    {
        /// <summary>
        /// Public and set when the service is created, so callers can assign another repository
        /// before Get or Save is called.
        /// </summary>
        public IComputerIdentificationRepository computerIdentificationRepository = new ComputerIdentificationRepository();

        public ComputerIdentificationModel Get()
        {
            var model = new ComputerIdentificationModel();


            var activeClasses = computerIdentificationRepository.Get();

            foreach (var activeClass in activeClasses)
            {
                // The integer is cast to ClassCode and matched. Keyboard, modem and any unlisted
                // code fall through without touching the model, so they are dropped on the next
                // Save.
                switch ((ClassCode)activeClass)
                {
                    case ClassCode.clcComputer:
                        model.ComputerSerialNumber.Value = true;
                        break;
                    case ClassCode.clcHDD:
                        model.HardDisk.Value = true;
                        break;
                    case ClassCode.clcNetworkCard:
                        model.NetworkCard.Value = true;
                        break;
                    case ClassCode.clcMainboard:
                        model.Baseboard.Value = true;
                        break;
                    case ClassCode.clcMonitor:
                        model.Monitor.Value = true;
                        break;
                    case ClassCode.clcKeyboard:
                    case ClassCode.clcModem:
                        break;
                }
            }

            // Only hard disk, network card and mainboard can get Show set here. The computer
            // serial number and monitor switches keep whatever Show value the model starts with.
            var defaultComputerComponents = computerIdentificationRepository.GetDefaultComputerComponents();

            foreach (var classCode in defaultComputerComponents)
            {
                switch ((ClassCode)classCode)
                {
                    case ClassCode.clcHDD:
                        model.HardDisk.Show = true;
                        break;
                    case ClassCode.clcNetworkCard:
                        model.NetworkCard.Show = true;
                        break;
                    case ClassCode.clcMainboard:
                        model.Baseboard.Show = true;
                        break;
                }
            }

            return model;
        }

        public void Save(ComputerIdentificationModel model)
        {
            // The codes are added in fixed order, e.g. HardDisk and Monitor checked gives [clcHDD,
            // clcMonitor].
            var classCodes = new List<int>();
            if (model.ComputerSerialNumber.Value)
            {
                classCodes.Add((int)ClassCode.clcComputer);
            }
            if (model.HardDisk.Value)
            {
                classCodes.Add((int)ClassCode.clcHDD);
            }
            if (model.NetworkCard.Value)
            {
                classCodes.Add((int)ClassCode.clcNetworkCard);
            }
            if (model.Baseboard.Value)
            {
                classCodes.Add((int)ClassCode.clcMainboard);
            }
            if (model.Monitor.Value)
            {
                classCodes.Add((int)ClassCode.clcMonitor);
            }

            // With at least one code, Insert runs before Delete with the same list. With none
            // checked, the parameterless Delete is called instead and nothing is inserted.
            if (classCodes.Any())
            {
                computerIdentificationRepository.Insert(classCodes);
                computerIdentificationRepository.Delete(classCodes);
            }
            else
            {
                computerIdentificationRepository.Delete();
            }
        }
    }
}
