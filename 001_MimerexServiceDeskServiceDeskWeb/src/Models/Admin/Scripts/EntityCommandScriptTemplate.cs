/*
 * Provides the starter source for an entity command script. It is a class implementing
 * IEntityCommand with Id and Entity properties, a constructor, and Show and Run stubs, and the
 * constructor stores this text in Code at once. Unlike the act and ticket templates, it has no
 * Name property and no SQL connection parameters. Comments inside the generated code list the
 * values Show and Run are meant to return.
 */
using System;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class EntityCommandScriptTemplate : ScriptTemplate
    {
        public EntityCommandScriptTemplate()
        {
            Name = "EntityCommand";
            SelectName = "IEntityCommand";
            Code = GetCode();
            Type = ScriptTemplateType.ICommand;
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
            code.AppendLine("public class #name# : IEntityCommand ");
            code.AppendLine("{");
            code.AppendLine("    public string Id {get; set;}");
            code.AppendLine("    public Entity Entity {get; set;}");
            code.AppendLine("");
            code.AppendLine("    public #name#()");
            code.AppendLine("    {");
            // These assignments have only a comment on the right-hand side, so the generated class
            // does not compile until an Id string and an Entity value are typed in.
            code.AppendLine("        Id = /* Unique ID (string) */;");
            code.AppendLine("        Entity = /* Entity.Request, Entity.Object */;");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public EntityCommandShowResult Show(int entityId, int personId)");
            code.AppendLine("    {   ");
            // The sample return sits inside a block comment, so the method body is still a plain
            // throw. Uncommenting it and filling the blanks builds an EntityCommandShowResult from
            // show, name, icon and position.
            code.AppendLine("        /*");
            code.AppendLine("            int position = ; //Position (1-4)");
            code.AppendLine("            string icon =  ; //Fabric icon");
            code.AppendLine("            string name =  ; //Command name ");
            code.AppendLine("            bool show =    ; // Set if command should show for person");
            code.AppendLine("            return new EntityCommandShowResult (show, name, icon, position);");
            code.AppendLine("        */");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            code.AppendLine("");
            code.AppendLine("    public CommandResult Run(int entityId, int personId)");
            code.AppendLine("    {");
            code.AppendLine("        /*");
            // The hint lists the MessageType choices. Run's sample builds a CommandResult from the
            // message type, the text shown after the command runs, and a URL to open afterwards.
            code.AppendLine("            MessageType messageType = ; // MessageType.None, MessageType.Info, MessageType.Warning, MessageType.Error");
            code.AppendLine("            string messageText = ; //message that is displayed to the user after the command is executed");
            code.AppendLine("            string navigateToUrl = ; //url that opens after executing the command");
            code.AppendLine("            return new CommandResult(messageType, messageText, navigateToUrl);");            
            code.AppendLine("        */");
            code.AppendLine("        throw new NotImplementedException();");
            code.AppendLine("    }");
            // Uses AppendLine here, so this template ends with a newline after the last brace,
            // unlike the other templates in this folder.
            code.AppendLine("}");
            return code.ToString();
        }
    }
}
