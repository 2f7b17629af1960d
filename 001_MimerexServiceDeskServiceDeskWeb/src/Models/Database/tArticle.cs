using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A knowledge base article: its HTML (in-text images as [$cid:documentId$]), plain text and
    /// annotation, the services it belongs to (ArticleHdSection), published or not, soft removal
    /// (Removed).
    /// </summary>
    [Table("dbo.tArticle")]
    public class tArticle
    {
        [Key]
        public virtual int iArticleId { get; set; }
        public virtual string sArticle { get; set; }
        public virtual string mArticle { get; set; }
        public virtual string mArticleAnnotation { get; set; }
        public virtual string HtmlArticle { get; set; }
        public virtual string HtmlArticleBinaryExt { get; set; }
        public virtual string Keywords { get; set; }
        public virtual bool Published { get; set; }
        public virtual int Order { get; set; }
        public virtual DateTime? dArticleCreated { get; set; }
        public virtual DateTime? dArticleModified { get; set; }
        public virtual int? liArticleAuthorPersonId { get; set; }
        public virtual int? ModifierPersonId { get; set; }
        public virtual DateTime? Removed { get; set; }
    }
}
