/*
 * Supplies the starter C# source for an act auto action script, together with its display name,
 * select name and template type. The constructor fills Code from GetCode at once. GetCode builds
 * the text line by line: using directives, a class implementing IActAutoAction, a Name property,
 * and stubs for an act being changed, created and removed.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class ActAutoActionScriptTemplate : ScriptTemplate
    {
        public ActAutoActionScriptTemplate()
        {
            Name = "ActAutoAction";
            SelectName = "IActAutoAction";
            Code = GetCode();
            Type = ScriptTemplateType.IActAutoAction;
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
            // The #name# token appears both here and in the Name getter. The class name and the
            // name it reports therefore match as long as every occurrence is replaced the same
            // way.
            code.AppendLine("public class #name# : IActAutoAction ");
            code.AppendLine("{");
            code.AppendLine("    public string Name");
            code.AppendLine("    {");
            code.AppendLine("        get => \"#name#\";");
            code.AppendLine("        set { }");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnActChanged(SqlConnection con, SqlTransaction trans, int actId, int personId, string properties)");
            code.AppendLine("    {");
            // Each stub throws NotImplementedException, so the template compiles unchanged but
            // fails whenever a handler is called before its body is written.
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnActCreated(SqlConnection con, SqlTransaction trans, int actId, int personId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnActRemoved(SqlConnection con, SqlTransaction trans, int actId, int personId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            // Uses Append, not AppendLine, so the text ends at the closing brace with no trailing
            // newline.
            code.Append("}");
            return code.ToString();
        }
    }
}
