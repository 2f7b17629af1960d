/*
 * Loads the icon library, sorted by name, for choosing a section icon, and holds the chosen icon
 * id as a string.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SectionChangeIconModel
    {
        public string SelectedLibraryIconId { get; set; }

        public IEnumerable<LibraryIcon> GetLibraryModel()
        {
            using (var scope = ConnectionScope.Get())
            {
                // This uses Dapper's default buffered Query, so the rows are already read when the
                // scope is disposed.
                return scope.Connection.Query<LibraryIcon>(@"SELECT Id, Name, SystemIcon FROM LibraryIcon ORDER BY Name", null, scope.Transaction);
            }
        }
    }
}
