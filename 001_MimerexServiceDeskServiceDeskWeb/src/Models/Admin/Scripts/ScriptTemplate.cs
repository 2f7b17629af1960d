
/*
 * Describes templates for new scripts. Each subclass fills its properties in its constructor and
 * copies GetCode into Code, and GetFinalCode puts a script name into the template text.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts
{
    public class ScriptTemplate
    {
        public string Name { get; set; }
        public string SelectName { get; set; }
        public string Code { get; set; }
        public ScriptTemplateType Type { get; set; }
        public bool IsLibCode { get; set; }

        public virtual string GetCode()
        {
            return string.Empty;
        }

        public string GetFinalCode(string name)
        {
            // Replaces every #name# marker, so the library template with the name Helpers yields a
            // public class Helpers with an empty body. Text without the marker comes back
            // unchanged.
            return GetCode().Replace("#name#", name);
        }
    }

    public class EmptyScriptTemplate : ScriptTemplate
    {
        public EmptyScriptTemplate() : base()
        {
            Name = "Script";
            SelectName = Resources.Localization.Empty2;
            Code = GetCode();
            Type = ScriptTemplateType.Empty;
        }

        public override string GetCode()
        {
            // The code is empty, so GetFinalCode returns an empty string whatever name is passed.
            return "";
        }
    }

    public class LibCodeScriptTemplate : ScriptTemplate
    {
        public LibCodeScriptTemplate() : base()
        {
            Name = "Lib";
            SelectName = Resources.Localization.CodeLibrary;
            Code = GetCode();
            Type = ScriptTemplateType.LibCode;
            IsLibCode = true;
        }

        public override string GetCode()
        {
            return "public class #name#\r\n{\r\n\r\n}";
        }
    }
}
