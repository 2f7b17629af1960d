/*
 * Builds the allowed-states list for one process state and preselects the states whose ids arrive
 * as one comma-separated string.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Process
{
    public class AllowedStatesViewModel
    {

        public AllowedStatesList AllowedStatesList { get; set; }

        public AllowedStatesViewModel(string statesIds, int processId, int stateId)
        {
            AllowedStatesList = new AllowedStatesList(processId, stateId);
            // Each piece is kept as a string key, and empty entries are kept too, so an empty
            // statesIds adds one empty key. A null statesIds throws here.
            AllowedStatesList.SelectedKeyValues.AddRange(statesIds.Split(','));
        }

    }
}
