/*
 * Supplies the starter source for an IView script and sets its name, select name and type. GetCode
 * returns a class with #name# for the class name, id and name placeholders, and a Show stub that
 * takes a connection, transaction, ticket id and person id and throws.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class ViewScriptTemplate : ScriptTemplate
    {
        public ViewScriptTemplate()
        {
            Name = "View";
            SelectName = "IView";
            Type = ScriptTemplateType.IView;
        }

        public override string GetCode()
        {
            return
$@"using System;
using System.Data;
using System.Data.SqlClient;
using Mimerex.Global;
using Mimerex.API.Common;
using Mimerex.Apps.API;
using Mimerex.Apps.WebService;

public class #name# : IView
{{
    public int id {{ get; set; }}
    public string name {{ get; set; }}

    public #name#() 
    {{
        id = /* Unique ID */;
        name = /* Name */;
    }}

    public string Show(SqlConnection Con, SqlTransaction Trans, int ticketId, int personId)
    {{
        throw new System.NotImplementedException();
    }}
}}
";
        }
    }
}
