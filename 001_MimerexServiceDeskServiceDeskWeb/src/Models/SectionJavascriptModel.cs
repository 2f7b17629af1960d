/*
 * Reads and saves the optional custom script attached to a section. Get and Execute each open
 * their own connection scope. Execute picks insert, update or delete from the id and whether the
 * script text is empty.
 */
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SectionJavascriptModel
    {
        public int id { get; set; }
        public int SectionId { get; set; }

        public string SectionName { get; set; }

        public string Javascript { get; set; }

        public bool Popup { get; set; }

        /// <summary>
        /// Because of the LEFT JOIN, a section with no script gives id 0 and a null Javascript. An
        /// unknown section gives null. Popup is not selected, so it stays false.
        /// </summary>
        public static SectionJavascriptModel Get(int sectionId = 0)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<SectionJavascriptModel>(@"
                    SELECT F.id, S.iHdSectionId SectionId, S.sHdSectionShort SectionName, F.Javascript FROM tHdSection S
                    LEFT JOIN FormScriptExtension F ON S.iHdSectionId = F.SectionId
                    WHERE S.iHdSectionId = @sectionId", new { sectionId }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// The cases are: id 0 with text inserts, id &gt; 0 with text updates, and id &gt; 0 with
        /// empty text deletes and returns 0. Id 0 with empty text does nothing and returns 0.
        /// </summary>
        public int Execute()
        {
            using (var scope = ConnectionScope.Get())
            {
                var script = new FormScriptExtension() { id = id, Javascript = Javascript, SectionId = SectionId };

                if (id == 0 && !string.IsNullOrEmpty(Javascript))
                {
                    scope.Connection.Insert(script, scope.Transaction);
                }
                else if (id > 0)
                {
                    if (!string.IsNullOrEmpty(Javascript))
                        scope.Connection.Update(script, scope.Transaction);
                    else
                    {
                        scope.Connection.Delete(script, scope.Transaction);
                        return 0;
                    }
                }

                return script.id;
            }
        }
    }
}
