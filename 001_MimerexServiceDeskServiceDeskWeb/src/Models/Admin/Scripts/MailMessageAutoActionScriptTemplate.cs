/*
 * Holds the starter source for a mail message auto action script. It is a class implementing
 * IMailMessageAutoAction with a Name property and an OnMessageReceived stub that returns bool. The
 * stub takes a connection, a transaction, the MailMessage, and section, ticket and sender person
 * ids. The constructor does not assign Code, so the text is built only when GetCode is called.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class MailMessageAutoActionScriptTemplate : ScriptTemplate
    {
        public MailMessageAutoActionScriptTemplate()
        {
            Name = "MailMessageAutoAction";
            SelectName = "IMailMessageAutoAction";
            Type = ScriptTemplateType.IMailMessageAutoAction;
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
            // The MailMessage parameter type comes from Rebex.Mail, so compiling the generated
            // class needs that library referenced.
            code.AppendLine("using Rebex.Mail;");
            code.AppendLine("");
            code.AppendLine("public class #name# : IMailMessageAutoAction");
            code.AppendLine("{");
            code.AppendLine("    public string Name ");
            code.AppendLine("    { ");
            code.AppendLine("        get => \"#name#\";");
            code.AppendLine("        set { } ");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public bool OnMessageReceived(SqlConnection con, SqlTransaction trans, MailMessage message, int sectionId, int ticketId, int fromPersonId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new System.NotImplementedException();");
            code.AppendLine("    }");
            code.Append("}");
            return code.ToString();
        }
    }
}
