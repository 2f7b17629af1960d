namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// Route values of PeriodicAlert/Create from an example: the example's name.
    /// </summary>
    public class PramPeriodicAlertCreatePeriodicAlertType<T>
    {
        public T example { get; set; }

        public PramPeriodicAlertCreatePeriodicAlertType(T example)
        {
            this.example = example;
        }
    }
}
