using System;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// An article chosen to be put into a message: its in-text images are copied into the
    /// message's upload store so that they go out with it.
    /// </summary>
    public class SelectedKnowledge : tArticle
    {
        public SelectedKnowledge GetSelectedKnowledge(int id, string uploadId)
        {
            SelectedKnowledge article;
            using (ScopeInfo scope = ConnectionScope.Get())
                article = scope.Connection.Get<SelectedKnowledge>(id, scope.Transaction);
            if (article != null && article.HtmlArticle != null && Guid.TryParse(uploadId, out Guid upload))
                article.HtmlArticle = AttachmentHelper.InsertIntextImageTemporaryToHtml(article.HtmlArticle, upload);
            return article;
        }
    }
}
