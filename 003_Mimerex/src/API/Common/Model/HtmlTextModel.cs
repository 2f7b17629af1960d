namespace Mimerex.API.Common.Model
{
    public class HtmlTextModel
    {
    }
}
