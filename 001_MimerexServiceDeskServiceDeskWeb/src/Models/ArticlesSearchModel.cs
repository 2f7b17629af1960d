/*
 * Holds an article-search request: the typed expression and whether the search is used to pick an
 * article.
 */
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
	public class ArticlesSearchModel {
		public bool ChooseArticle { get; set; }
		public string SearchExpression;

		public ArticlesSearchModel(bool chooseArticle) {
			ChooseArticle = chooseArticle;
		}
	}
}
