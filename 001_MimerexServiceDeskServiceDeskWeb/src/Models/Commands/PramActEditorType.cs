namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// Route values of Act/Edit: the act's id and whether it was opened from the diary.
    /// </summary>
    public class PramActEditorType<TId, TOpenedFrom>
    {
        public TId id { get; set; }
        public TOpenedFrom openedFrom { get; set; }

        public PramActEditorType(TId id, TOpenedFrom openedFrom)
        {
            this.id = id;
            this.openedFrom = openedFrom;
        }
    }
}
