/*
 * Produces the starter source for a general command script. It is a class implementing
 * IGeneralCommand that builds a CommandDesc from an id, name, position and icon in its constructor
 * and exposes it through a CommandDesc property. Run and Show stubs take an open SqlConnection and
 * a person id, and the constructor stores the text in Code at once.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class GeneralCommandScriptTemplate : ScriptTemplate
    {
        public GeneralCommandScriptTemplate()
        {
            Name = "GeneralCommand";
            SelectName = "IGeneralCommand";
            Code = GetCode();
            Type = ScriptTemplateType.IGeneralCommand;
        }

        public override string GetCode()
        {
            StringBuilder code = new StringBuilder();
            code.AppendLine("using System;");
            code.AppendLine("using System.Data;");
            code.AppendLine("using Microsoft.Data.SqlClient;");
            code.AppendLine("using Mimerex.Global;");
            code.AppendLine("using Mimerex.API.Common;");
            code.AppendLine("using Mimerex.Apps.API;");
            code.AppendLine("");
            code.AppendLine("public class #name# : IGeneralCommand ");
            code.AppendLine("{");
            // A private field backs the CommandDesc property, and the property's setter replaces
            // the description built in the constructor.
            code.AppendLine("    CommandDesc commandDesc;");
            code.AppendLine("");
            code.AppendLine("    public #name#()");
            code.AppendLine("    {");
            // The four locals have only comments as initializers, so the generated class does not
            // compile until each value is filled in. The CommandDesc constructor then takes them
            // in the order id, name, position, icon.
            code.AppendLine("        int id = /* Unique ID */;");
            code.AppendLine("        string name = /* Name */;");
            code.AppendLine("        int position = /* Position */;");
            code.AppendLine("        string icon = /* Fabric icon */;");
            code.AppendLine("");
            code.AppendLine("        commandDesc = new CommandDesc(id, name, position, icon);");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public CommandDesc CommandDesc");
            code.AppendLine("    {");
            code.AppendLine("        get");
            code.AppendLine("        {");
            code.AppendLine("            return commandDesc;");
            code.AppendLine("        }");
            code.AppendLine("");
            code.AppendLine("        set");
            code.AppendLine("        {");
            code.AppendLine("            commandDesc = value;");
            code.AppendLine("        }");
            code.AppendLine("    }");
            code.AppendLine("");
            // Run returns a Tuple<bool, string, string> and Show returns a bool. Both stubs throw
            // NotImplementedException until they are written.
            code.AppendLine("    public Tuple<bool, string, string> Run(SqlConnection con, int personId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public bool Show(SqlConnection con, int personId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.Append("}");
            return code.ToString();
        }
    }
}
