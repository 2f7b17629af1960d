namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// What the edit-and-remove-or-recover group offers a record (its param2): Editing, a record in
    /// use, can be removed; View, a removed record, can be recovered.
    /// </summary>
    public static class CommandEditing
    {
        public const int Editing = 1;
        public const int View = 2;
    }
}
