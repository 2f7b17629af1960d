namespace Mimerex.API.Common.Repository
{
    public interface IDocumentRepository
    {
    }
}
