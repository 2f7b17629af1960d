/*
 * Holds the starter source for a periodic action script. It is a class implementing
 * IPeriodicAction with a Name property and an OnPeriod stub that receives only a SqlConnection,
 * with no transaction or ids. The constructor leaves Code unassigned, so the text is built only
 * when GetCode runs.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class PeriodicActionScriptTemplate : ScriptTemplate
    {
        public PeriodicActionScriptTemplate()
        {
            Name = "PeriodicAction";
            SelectName = "IPeriodicAction";
            Type = ScriptTemplateType.IPeriodicAction;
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
            code.AppendLine("public class #name# : IPeriodicAction");
            code.AppendLine("{");
            code.AppendLine("    public string Name ");
            code.AppendLine("    { ");
            // The escaped quotes make the generated getter return the literal text #name#, and the
            // empty setter drops any assigned value.
            code.AppendLine("        get => \"#name#\";");
            code.AppendLine("        set { }");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnPeriod(SqlConnection con)");
            code.AppendLine("    {");
            code.AppendLine("        throw new System.NotImplementedException();");
            code.AppendLine("    }");
            code.Append("}");
            return code.ToString();
        }
    }
}
