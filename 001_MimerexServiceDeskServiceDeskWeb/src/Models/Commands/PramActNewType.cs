namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// Route values of Act/New answering an act: the act, the kind of the new act, the sending
    /// mode and whether it was opened from the diary.
    /// </summary>
    public class PramActNewType<TActId, TType, TMode, TOpenedFromDiary>
    {
        public TActId actId { get; set; }
        public TType type { get; set; }
        public TMode mode { get; set; }
        public TOpenedFromDiary openedFromDiary { get; set; }

        public PramActNewType(TActId actId, TType type, TMode mode, TOpenedFromDiary openedFromDiary)
        {
            this.actId = actId;
            this.type = type;
            this.mode = mode;
            this.openedFromDiary = openedFromDiary;
        }
    }
}
