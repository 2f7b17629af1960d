namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Color
{
    /// <summary>
    /// The accent colours of a theme. CustomSassImport writes them as Sass variables named with
    /// SchemaPrefix (e.g. $RedPrimaryAccentColor); the custom theme editor starts from the default ones.
    /// </summary>
    public abstract class ColorSchema
    {
        public abstract string SchemaPrefix { get; }

        public string MimerexSystemPrimaryAccentColorDark3 { get; protected set; }
        public string MimerexSystemPrimaryAccentColorDark2 { get; protected set; }
        public string MimerexSystemPrimaryAccentColorDark1 { get; protected set; }
        public string MimerexSystemPrimaryAccentColor { get; protected set; }
        public string MimerexSystemPrimaryAccentColorLight1 { get; protected set; }
        public string MimerexSystemPrimaryAccentColorLight2 { get; protected set; }
        public string MimerexSystemPrimaryAccentColorLight3 { get; protected set; }

        public string MimerexSystemSecondaryAccentColorDark3 { get; protected set; } = "#3b3b3b";
        public string MimerexSystemSecondaryAccentColorDark2 { get; protected set; } = "#545454";
        public string MimerexSystemSecondaryAccentColorDark1 { get; protected set; } = "#6b6b6b";
        public string MimerexSystemSecondaryAccentColor { get; protected set; } = "#858585";
        public string MimerexSystemSecondaryAccentColorLight1 { get; protected set; } = "#c8c8c8";
        public string MimerexSystemSecondaryAccentColorLight2 { get; protected set; } = "#e3e3e3";
        public string MimerexSystemSecondaryAccentColorLight3 { get; protected set; } = "#f5f5f5";

        public string MimerexSystemGreenAccentColor { get; protected set; } = "#2e9e44";
        public string MimerexSystemRedAccentColor { get; protected set; } = "#d9342b";
        public string MimerexSystemYellowAccentColorLight { get; protected set; } = "#fff4ce";
        public string MimerexSystemYellowAccentColorDark { get; protected set; } = "#e0a800";
    }

    /// <summary>The blue theme: the system accent colours of CustomSassImport.</summary>
    public class DefaultColorSchema : ColorSchema
    {
        public override string SchemaPrefix => string.Empty;

        public DefaultColorSchema()
        {
            MimerexSystemPrimaryAccentColorDark3 = Sass.CustomSassImport.MimerexSystemAccentColorDark3;
            MimerexSystemPrimaryAccentColorDark2 = Sass.CustomSassImport.MimerexSystemAccentColorDark2;
            MimerexSystemPrimaryAccentColorDark1 = Sass.CustomSassImport.MimerexSystemAccentColorDark1;
            MimerexSystemPrimaryAccentColor = Sass.CustomSassImport.MimerexSystemAccentColor;
            MimerexSystemPrimaryAccentColorLight1 = Sass.CustomSassImport.MimerexSystemAccentColorLight1;
            MimerexSystemPrimaryAccentColorLight2 = Sass.CustomSassImport.MimerexSystemAccentColorLight2;
            MimerexSystemPrimaryAccentColorLight3 = Sass.CustomSassImport.MimerexSystemAccentColorLight3;
        }
    }

    public class RedColorSchema : ColorSchema
    {
        public override string SchemaPrefix => "Red";

        public RedColorSchema()
        {
            MimerexSystemPrimaryAccentColorDark3 = "#650a05";
            MimerexSystemPrimaryAccentColorDark2 = "#8a0e07";
            MimerexSystemPrimaryAccentColorDark1 = "#a31108";
            MimerexSystemPrimaryAccentColor = "#b6130a";
            MimerexSystemPrimaryAccentColorLight1 = "#e9aaa6";
            MimerexSystemPrimaryAccentColorLight2 = "#f3d0ce";
            MimerexSystemPrimaryAccentColorLight3 = "#fcf3f2";
        }
    }

    /// <summary>The dark theme: lighter accents that read on the dark background.</summary>
    public class DarkColorSchema : ColorSchema
    {
        public override string SchemaPrefix => "Dark";

        public DarkColorSchema()
        {
            MimerexSystemPrimaryAccentColorDark3 = "#a6cfe9";
            MimerexSystemPrimaryAccentColorDark2 = "#7ab8df";
            MimerexSystemPrimaryAccentColorDark1 = "#4fa1d5";
            MimerexSystemPrimaryAccentColor = "#3a96d0";
            MimerexSystemPrimaryAccentColorLight1 = "#0a4f7d";
            MimerexSystemPrimaryAccentColorLight2 = "#083b5c";
            MimerexSystemPrimaryAccentColorLight3 = "#0b2233";
            MimerexSystemSecondaryAccentColorDark3 = "#f5f5f5";
            MimerexSystemSecondaryAccentColorDark2 = "#e3e3e3";
            MimerexSystemSecondaryAccentColorDark1 = "#c8c8c8";
            MimerexSystemSecondaryAccentColor = "#a0a0a0";
            MimerexSystemSecondaryAccentColorLight1 = "#545454";
            MimerexSystemSecondaryAccentColorLight2 = "#3b3b3b";
            MimerexSystemSecondaryAccentColorLight3 = "#2a2a2a";
        }
    }
}
