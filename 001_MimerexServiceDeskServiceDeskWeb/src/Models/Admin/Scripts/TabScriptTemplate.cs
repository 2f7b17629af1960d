/*
 * Holds the starter source for an entity tab script. It is a class implementing IEntityTab with Id
 * and Entity properties set in its constructor, plus a Show stub. A commented sample in Show
 * builds an EntityTabShowResult from a visibility flag, a tab name and a URL. The constructor
 * leaves Code unassigned, so the text is built only by GetCode.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class TabScriptTemplate : ScriptTemplate
    {
        public TabScriptTemplate() 
        { 
            Name = "EntityTab";
            SelectName = "IEntityTab";
            Type = ScriptTemplateType.IView;
        }

        public override string GetCode()
        {
            StringBuilder code = new StringBuilder();
            code.AppendLine("using System;");
            code.AppendLine("using System.Data;");
            code.AppendLine("using Mimerex.Global;");
            code.AppendLine("using Mimerex.API.Common;");
            code.AppendLine("using Mimerex.API.Common.Model.CustomApps;");
            code.AppendLine("using Mimerex.Apps.API;");
            code.AppendLine("");
            code.AppendLine("public class #name# : IEntityTab");
            code.AppendLine("{");
            code.AppendLine("    public string Id {get; set;}");
            code.AppendLine("    public Entity Entity {get; set;}");
            code.AppendLine("");
            code.AppendLine("    public #name#() ");
            code.AppendLine("    {");
            // Both assignments have only a comment on the right, so the generated class does not
            // compile until an Id string and an Entity value are supplied.
            code.AppendLine("        Id = /* Unique ID (string) */;");
            code.AppendLine("        Entity = /* Entity.Request, Entity.Object */;");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public EntityTabShowResult Show(int entityId, int personId)");
            code.AppendLine("    {           ");
            code.AppendLine("        /*");
            code.AppendLine("            bool show =   ; //Set if tab should show for person");
            code.AppendLine("            string name = ; // Tab name ");
            code.AppendLine("            string url =  ; // Url to show in tab ");
            code.AppendLine("            return new EntityTabShowResult (show, name, url);");
            code.AppendLine("        */");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            // Append leaves no newline after the final brace.
            code.Append("}");
            return code.ToString();
        }

    }
}
