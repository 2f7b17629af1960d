/*
 * Builds the form model for editing several license assignments at once: Load stores the license
 * and assignment ids, fetches those assignments and fills each shared field only where every
 * assignment agrees.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class AssignLicenseMultiEditModel
    {
        public string Note { get; set; }

        public bool NoteEnabled { get; set; }

        public string InventoryNumber { get; set; }

        public bool InventoryNumberEnabled { get; set; }

        public string CostCenter { get; set; }

        public bool CostCenterEnabled { get; set; }

        public int LicenseId { get; set; }

        public string AssignmentsIdsString { get; set; }

        public IEnumerable<int> AssignmentsIds { get; set; }

        internal void Load(int licenseId, IEnumerable<int> assignmentsIds)
        {
            ISoftwareLicenseService softwareService = new SoftwareLicenseService();

            this.LicenseId = licenseId;
            this.AssignmentsIds = assignmentsIds;
            // The ids are also kept as one comma-joined string; for example, ids 4, 7 and 9 become
            // "4,7,9".
            this.AssignmentsIdsString = String.Join(",", assignmentsIds);

            var assignments = softwareService.GetAssignments(assignmentsIds).ToList();

            // The first assignment's value is the reference, so at least one assignment must come
            // back; mixed values, such as cost centers A and B, leave the field empty.
            var department = assignments[0].txtDepartment;
            this.CostCenter = assignments.All(x => x.txtDepartment == department) ? department : string.Empty;

            var note = assignments[0].txtMemo;
            this.Note = assignments.All(x => x.txtMemo == note) ? note : string.Empty;

            var inventoryNumber = assignments[0].txtInventoryNum;
            this.InventoryNumber = assignments.All(x => x.txtInventoryNum == inventoryNumber) ? inventoryNumber : string.Empty;
        }
    }
}
