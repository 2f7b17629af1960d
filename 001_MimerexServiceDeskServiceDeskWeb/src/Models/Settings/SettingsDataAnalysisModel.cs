/*
 * Carries the analysis database name, server and enabled flag between DbProperty storage and the
 * settings form. Get copies the stored values into a new model, and Save writes the three fields
 * back as given and returns true in every case.
 */
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    using Mimerex.API.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

    public class SettingsDataAnalysisModel
    {
        public string Database { get; set; }

        public bool Enabled { get; set; }

        public string Server { get; set; }

        public static SettingsDataAnalysisModel Get()
        {
            return new SettingsDataAnalysisModel()
            {
                Database = DbProperty.AnalysisDatabase,
                Enabled = DbProperty.AnalysisEnabled,
                Server = DbProperty.AnalysisServer
            };
        }

        public static bool Save(SettingsDataAnalysisModel model)
        {
            DbProperty.AnalysisDatabase = model.Database;
            DbProperty.AnalysisEnabled = model.Enabled;
            DbProperty.AnalysisServer = model.Server;

            return true;
        }
    }
}
