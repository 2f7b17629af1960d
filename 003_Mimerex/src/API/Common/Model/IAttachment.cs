namespace Mimerex.API.Common.Model
{
    public interface IAttachment
    {
    }
}
