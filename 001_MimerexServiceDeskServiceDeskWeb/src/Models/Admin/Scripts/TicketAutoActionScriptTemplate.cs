/*
 * Supplies the starter source for a ticket auto action script. It is a class implementing
 * ITicketAutoAction with a Name property, an OnTicketChanged stub that also receives a properties
 * string, and an OnTicketCreated stub. The constructor stores the text in Code at once, and
 * GetCode builds a fresh string on each call.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class TicketAutoActionScriptTemplate : ScriptTemplate
    {
        public TicketAutoActionScriptTemplate()
        {
            Name = "TicketAutoAction";
            SelectName = "ITicketAutoAction";
            Code = GetCode();
            Type = ScriptTemplateType.ITicketAutoAction;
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
            code.AppendLine("public class #name# : ITicketAutoAction");
            code.AppendLine("{");
            code.AppendLine("    public string Name");
            code.AppendLine("    { ");
            code.AppendLine("        get => \"#name#\";");
            code.AppendLine("        set { } ");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnTicketChanged(SqlConnection con, SqlTransaction trans, int ticketId, int personId, string properties)");
            code.AppendLine("    {");
            // The stubs use the fully qualified System.NotImplementedException, which compiles the
            // same as the short name because System is imported.
            code.AppendLine("        throw new System.NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnTicketCreated(SqlConnection con, SqlTransaction trans, int ticketId, int personId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new System.NotImplementedException();");
            code.AppendLine("    }");
            // Append leaves no newline after the final brace.
            code.Append("}");
            return code.ToString();
        }
    }
}
