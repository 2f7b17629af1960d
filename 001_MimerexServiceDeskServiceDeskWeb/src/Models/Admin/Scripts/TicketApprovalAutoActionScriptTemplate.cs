/*
 * Supplies the starter source for a ticket approval auto action script. It is a class implementing
 * ITicketApprovalAutoAction with a Name property and four stubs, for an approval, a rejection,
 * approvers added and approvers canceled. Every handler receives an open SqlConnection, a
 * SqlTransaction and a ticket id. The constructor stores the text in Code at once.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class TicketApprovalAutoActionScriptTemplate : ScriptTemplate
    {
        public TicketApprovalAutoActionScriptTemplate()
        {
            Name = "TicketApprovalAutoAction";
            SelectName = "ITicketApprovalAutoAction";
            Code = GetCode();
            Type = ScriptTemplateType.ITicketApprovalAutoAction;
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
            // The generated source needs System.Collections.Generic for the IEnumerable<int>
            // parameters of the last two handlers. The Linq and database model namespaces are
            // imported but not used by the stubs themselves.
            code.AppendLine("using System.Collections.Generic; ");
            code.AppendLine("using Mimerex.API.Common.Model.Database;");
            code.AppendLine("using System.Linq;");
            code.AppendLine("");
            code.AppendLine("public class #name# : ITicketApprovalAutoAction ");
            code.AppendLine("{");
            code.AppendLine("    public string Name");
            code.AppendLine("    {");
            // The escaped quotes make Name return the literal text #name#, which shares its token
            // with the class name. The empty setter discards assignments.
            code.AppendLine("        get => \"#name#\";");
            code.AppendLine("        set { } ");
            code.AppendLine("    }");
            code.AppendLine("");
            // The approved and rejected handlers take one approvalItemId, while the added and
            // canceled handlers take a collection of ids.
            code.AppendLine("    public void OnApproved(SqlConnection con, SqlTransaction trans, int ticketId, int approvalItemId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnRejected(SqlConnection con, SqlTransaction trans, int ticketId, int approvalItemId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnApproverAdded(SqlConnection con, SqlTransaction trans, int ticketId, IEnumerable<int> approvalItemIds)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnApproverCanceled(SqlConnection con, SqlTransaction trans, int ticketId, IEnumerable<int> approvalItemIds)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.Append("}");
            return code.ToString();
            
        }
    }
}
