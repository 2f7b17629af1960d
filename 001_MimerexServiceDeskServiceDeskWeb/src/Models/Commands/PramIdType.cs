namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// Route values of a command whose action takes the record's id.
    /// </summary>
    public class PramIdType<T>
    {
        public T id { get; set; }

        public PramIdType(T id)
        {
            this.id = id;
        }
    }
}
