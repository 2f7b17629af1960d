namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// A text written as HTML, as the library stores it.
    /// </summary>
    public interface IHtmlTextModel
    {
        string Html { get; }
    }
}
