/*
 * Inserts a document, an atom and an asset, each call returning an int. It also links objects,
 * passed together as one string, to an atom id.
 */
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.API.Common.Model.Database;
using NPOI.SS.Formula.Functions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IDocumentAmRepository
    {
        int Insert(tblDocument document);

        int InsertAtom(Atom atom);

        int InsertAsset(Asset asset);

        void LinkDocumentToObjects(string objectIds, int atomId);
    }
}
