using System;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A news item for the services it is attached to (NewsHdSection; one row without a service
    /// means all services), shown until ShowEndDate. HtmlText keeps in-text images as
    /// [$cid:documentId$]; Text is its plain text.
    /// </summary>
    [Table("dbo.News")]
    public class News
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Text { get; set; }
        public virtual string HtmlText { get; set; }
        public virtual int Order { get; set; }
        public virtual bool Important { get; set; }
        public virtual bool ShowToRequesters { get; set; }
        public virtual bool PublishToTenants { get; set; }
        public virtual DateTime CreatedDate { get; set; }
        public virtual int CreatedByPersonId { get; set; }
        public virtual DateTime? ShowEndDate { get; set; }
        public virtual DateTime? LastSendDate { get; set; }

        public static News GetById(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<News>(id, scope.Transaction);
            }
        }

        /// <summary>Records that the news item was sent out by mail now.</summary>
        public static void UpdateLastSend(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("UPDATE News SET LastSendDate = GETUTCDATE() WHERE id = @id", new { id }, scope.Transaction);
            }
        }
    }
}
