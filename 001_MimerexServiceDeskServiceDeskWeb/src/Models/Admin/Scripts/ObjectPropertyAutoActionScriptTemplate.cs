/*
 * Holds the starter source for an object property auto action script. It is a class implementing
 * IObjectPropertyAutoAction with two handlers. OnObjectPropertyModifying receives the proposed
 * value as a string and returns a Tuple<bool, string>, and OnObjectPropertyModified returns
 * nothing. The constructor leaves Code unassigned, so the text comes only from GetCode.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class ObjectPropertyAutoActionScriptTemplate : ScriptTemplate
    {
        public ObjectPropertyAutoActionScriptTemplate()
        {
            Name = "ObjectPropertyAutoAction";
            SelectName = "IObjectPropertyAutoAction";
            Type = ScriptTemplateType.IObjectPropertyAutoAction;
        }

        public override string GetCode()
        {
            var code = new StringBuilder();
            code.AppendLine("using System;");
            code.AppendLine("using System.Data;");
            code.AppendLine("using Microsoft.Data.SqlClient;");
            code.AppendLine("using Mimerex.Apps.API;");
            code.AppendLine("");
            // The class name is written literally, without the #name# token, so every script
            // started from this template begins with the same class name.
            code.AppendLine("class ObjectPropertyAutoAction : IObjectPropertyAutoAction");
            code.AppendLine("{");
            code.AppendLine("    public Tuple<bool, string> OnObjectPropertyModifying(SqlConnection con, int propertyId, int personId, string newValue)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnObjectPropertyModified(SqlConnection con, int propertyId, int personId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.Append("}");
            return code.ToString();
        }
    }
}
