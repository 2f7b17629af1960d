using System;

namespace Mimerex.Global
{
    /// <summary>
    /// The licensed modules by number, as the activation key numbers them.
    /// </summary>
    public static class ModuleInfo
    {
        public enum ModuleId
        {
            // Numbers checked by the web app's ActivationHelper.
            ServiceDesk = 1443,
            ServiceDeskCombined = 428,
            AssetLicense = 1253,
            Attendance = 943,
            ElectronicHandoverForms = 2748,
            Memc = 2675,
            ServiceDeskFeedback = 2290,
            ConfigurationManagement = 1533,
            ServiceDeskCustomApps = 3860,
            AssetManagementCustomApps = 3348,
            SamAssistant = 2862,
            ServiceDeskAdvancedWorkflow = 2890,
            InventoryAudits = 3105,
            TeamsAddin = 3980,
            ServiceDeskEnterpriseApi = 3133,
            StandardHwSwRequestForm = 2670,
            ServiceDeskAiAssistant = 1498,
            // No number for these appears in the code; they take numbers no other module uses.
            SERVICE_DESK_AM = 1,
            EXTERNAL_APPS = 2,
            ServiceDeskCapability = 3,
        }

        /// <summary>
        /// The module's name for users; throws NotImplementedException for a number that is no
        /// known module.
        /// </summary>
        public static string GetOfficialName(ModuleId id)
        {
            switch (id)
            {
                case ModuleId.ServiceDesk: return "Service Desk";
                case ModuleId.ServiceDeskCombined: return "Service Desk (combined licence)";
                case ModuleId.AssetLicense: return "Asset Management";
                case ModuleId.Attendance: return "Attendance";
                case ModuleId.ElectronicHandoverForms: return "Electronic Handover Forms";
                case ModuleId.Memc: return "MEMC";
                case ModuleId.ServiceDeskFeedback: return "Service Desk Feedback";
                case ModuleId.ConfigurationManagement: return "Configuration Management";
                case ModuleId.ServiceDeskCustomApps: return "Service Desk Custom Apps";
                case ModuleId.AssetManagementCustomApps: return "Asset Management Custom Apps";
                case ModuleId.SamAssistant: return "SAM Assistant";
                case ModuleId.ServiceDeskAdvancedWorkflow: return "Service Desk Advanced Workflow";
                case ModuleId.InventoryAudits: return "Inventory Audits";
                case ModuleId.TeamsAddin: return "Teams Add-in";
                case ModuleId.ServiceDeskEnterpriseApi: return "Service Desk Enterprise API";
                case ModuleId.StandardHwSwRequestForm: return "Standard HW/SW Request Form";
                case ModuleId.ServiceDeskAiAssistant: return "Service Desk AI Assistant";
                case ModuleId.SERVICE_DESK_AM: return "Service Desk and Asset Management";
                case ModuleId.EXTERNAL_APPS: return "External Apps";
                case ModuleId.ServiceDeskCapability: return "Service Desk Capability";
            }
            throw new NotImplementedException("Unknown module number " + (int)id + ".");
        }
    }
}
