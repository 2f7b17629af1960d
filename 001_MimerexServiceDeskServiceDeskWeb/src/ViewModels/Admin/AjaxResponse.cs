namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
    /// <summary>
    /// The JSON answer of an ajax action: the value it gives back (e.g. whether a delete
    /// succeeded).
    /// </summary>
    public class AjaxResponse<T>
    {
        public AjaxResponse(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}
