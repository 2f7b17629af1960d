/*
 * Holds the starter source for an object move auto action script. It is a class implementing
 * IObjectMoveAutoAction with OnObjectMoving, which gets the new parent id, and OnObjectMoved,
 * which gets the old one. The constructor leaves Code unassigned, so the text comes only from
 * GetCode.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class ObjectMoveAutoActionScriptTemplate : ScriptTemplate
    {
        public ObjectMoveAutoActionScriptTemplate()
        {
            Name = "ObjectMoveAutoAction";
            SelectName = "IObjectMoveAutoAction";
            Type = ScriptTemplateType.IObjectMoveAutoAction;
        }

        public override string GetCode()
        {
            StringBuilder code = new StringBuilder();
            code.AppendLine("using System;");
            code.AppendLine("using System.Data;");
            code.AppendLine("using Microsoft.Data.SqlClient;");
            code.AppendLine("using Mimerex.Apps.API;");
            code.AppendLine("");
            // The class name is written literally, with no #name# token, and the class is not
            // public. OnObjectMoving returns a Tuple<bool, string>, while OnObjectMoved returns
            // nothing.
            code.AppendLine("class ObjectMoveAutoAction : IObjectMoveAutoAction");
            code.AppendLine("{");
            code.AppendLine("    public Tuple<bool, string> OnObjectMoving(SqlConnection con, int objectId, int newParentObjectId, int personId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public void OnObjectMoved(SqlConnection con, int objectId, int oldParentObjectId, int personId)");
            code.AppendLine("    {");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.Append("}");
            return code.ToString();
        }
    }
}
