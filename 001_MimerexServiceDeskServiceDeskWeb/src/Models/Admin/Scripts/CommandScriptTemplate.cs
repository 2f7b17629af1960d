/*
 * Supplies the starter source for an ICommand script; the constructor sets the name, select name
 * and type, and fills Code from GetCode. The returned text is a class with #name# where the class
 * name goes, placeholder comments for id, name, position and icon, and Run and Show stubs that
 * throw NotImplementedException. The braces are doubled because the string is interpolated and
 * verbatim. The text won't compile until the placeholders are filled in.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class CommandScriptTemplate : ScriptTemplate
    {
        public CommandScriptTemplate()
        {
            Name = "Command";
            SelectName = "ICommand";
            Code = GetCode();
            Type = ScriptTemplateType.ICommand;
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

public class #name# : ICommand 
{{
    CommandDesc commandDesc;

    public #name#()
    {{
        int id = /* Unique ID */;
        string name = /* Name */;
        int position = /* Position */;
        string icon = /* Fabric icon */;

        commandDesc = new CommandDesc(id, name, position, icon);
    }}

    public CommandDesc CommandDesc
    {{
        get
        {{
            return commandDesc;
        }}

        set
        {{
            commandDesc = value;
        }}
    }}

    public Tuple<bool, string, string> Run(SqlConnection Con, int ticketId, int personId)
    {{
        throw new NotImplementedException();
    }}

    public bool Show(SqlConnection Con, int ticketId, int personId)
    {{
        throw new NotImplementedException();
    }}
}}";

        }
    }
}
