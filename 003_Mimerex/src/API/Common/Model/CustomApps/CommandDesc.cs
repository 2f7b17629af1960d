namespace Mimerex.API.Common.Model.CustomApps
{
    /// <summary>
    /// A custom command as the custom applications service describes it; position tells which
    /// command list of the page shows it.
    /// </summary>
    public class CommandDesc
    {
        public int id { get; set; }
        public string name { get; set; }
        public string icon { get; set; }
        public int position { get; set; }
    }
}
