/*
 * Serves product lookups for name suggestions and detail views with Dapper queries on tblProduct
 * and on license and installation views, opening a ConnectionScope per method and passing its
 * Transaction. Suggestion queries assemble SQL text from flags and from
 * StringLib.LikeFilterWoDiacritics fragments, cap results at 50 rows and sort shorter names first.
 * Ids, lists and the current person id go in as Dapper parameters, and Dapper expands the lists
 * for the in clauses; the one column name spliced into SQL text must first match
 * ColumnNamePattern.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class ProductRepository : IProductRepository
    {
        /// <summary>
        /// Accepts only identifiers made of a letter or underscore followed by letters, digits or
        /// underscores. For example, txtName passes, while txt Name and 1Name fail.
        /// </summary>
        private static readonly Regex ColumnNamePattern = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");

        /// <summary>
        /// Offers up to 50 products found in license history or in license downgrades; useRights
        /// limits them to organization nodes the current person may read.
        /// </summary>
        public IEnumerable<tblProduct> GetProductInLicensesSuggestion(string suggest, bool useRights)
        {
            // A product listed by both sources survives the union, because its rows differ in
            // topa, and the outer distinct then collapses it. In the rights join a null node on
            // either side counts as 0, so a license with no node matches a right with no node.
            // Ordering by length puts Office (6) before Office 365 (10).
            var sql = @"
                select distinct top 50
                    tP.FullName,
                    tP.intProductId, 
                    tP.bolValid,
                    LEN(tP.FullName) as TextLength
                from (
                    select distinct lintProductId ProductId, OrganizationNodeId , 1 topa from tblLicHist
                        union 
                    select distinct ProductId, LH.OrganizationNodeId, 0 topa  from LicDowngrade LD
                        left join tblLicHist LH on LH.intLicHistId = LD.LicHistId
                    ) P
                    left join tblProduct tP on tP.intProductId = P.ProductId
                    " + (useRights ? "INNER JOIN vLicRight_Read LRR ON ISNULL(LRR.NodeId, 0) = ISNULL(P.OrganizationNodeId, 0) AND LRR.PersonId = @personId" : "") + @"
                where 1=1 " + StringLib.LikeFilterWoDiacritics("FullName", suggest) + @"
                order by TextLength, tP.FullName";

            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.Query<tblProduct>(
                            sql,
                            new { personId = PersonPrincipal.CurrentPersonId },
                            connectionScope.Transaction);
            }
        }

        /// <summary>
        /// Suggests up to 50 valid products by name; onlyCertified further keeps only products that
        /// have a txtCertifiedBy value.
        /// </summary>
        public IEnumerable<tblProduct> GetProductInInstallationSuggestion(string suggest, bool onlyCertified = false)
        {
            var sql = @"select top 50
                    p.*
                from tblProduct p
                where " + (onlyCertified ? "txtCertifiedBy is not null and" : "") + " p.bolValid = 1 " + StringLib.LikeFilterWoDiacritics("FullName", suggest) + @"
                order by LEN(p.FullName), p.FullName";
            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.Query<tblProduct>(sql, null, connectionScope.Transaction);
            }
        }

        /// <summary>
        /// Returns the detected key only for installation rows that have no license through either
        /// the computer-level or the user-computer view; the left joins with is null checks drop
        /// every licensed row. Returns null when no row remains.
        /// </summary>
        public string GetDetectedActivationKey(int productId, int computerId)
        {
            const string sql = @"select 
                                ipc.txtDetCDKey DetectedAK
                            from vSwInst_ProductComputer ipc
                                left join vSwLic_ProductComputer lpc on lpc.lintProductId=ipc.lintProductId and lpc.NodeId=ipc.lintComputerNodeId
                                left join vSwLic_UserComputer luc on luc.ProductId=ipc.lintProductId and luc.ComputerId=ipc.lintComputerNodeId
                            where ipc.lintProductId = @productId 
                                and ipc.lintComputerNodeId = @computerId
                                and lpc.intLicHistId is null
                                and luc.LicHistId is null";
            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.QueryFirstOrDefault<string>(sql, new { productId = productId, computerId = computerId }, connectionScope.Transaction);
            }
        }

        /// <summary>
        /// Returns null when no product has the id, and also when the product type has no tblDict
        /// row, because that join is inner. The left-joined lookups just leave their fields null.
        /// Certified is 1 when txtCertifiedBy is set, and OperatingSystem is 1 only for category id
        /// 1.
        /// </summary>
        public ProductModel GetViewModelById(int productId)
        {
            string productCategory = "CASE WHEN P.lintProductCategoryId = 1 THEN 1 ELSE 0 END AS OperatingSystem";

            var sql = $@"
select 
 P.intProductId Id,
 P.FullName Name,
 CASE WHEN P.txtCertifiedBy IS NULL THEN 0 ELSE 1 END AS Certified, 
 P.nPrice PricePerUnit,
 P.bolValid Valid,
 L.sLocale Language,
 P.txtDescription Description,
 C.txtName Publisher,
 PS.ProductState Status,
 P.ProductStateId StatusId,
 {productCategory},
 ST.Name Audit,
 D.txtText Licensing
from 
tblProduct P
left join tLocale L on L.iLocaleId = P.lintLangId 
left join tblCompany C on C.intCompanyId = P.lintProducerCompanyId
left join ProductState PS on PS.id = P.ProductStateId
left join SamType ST on ST.id = P.SamTypeId
join tblDict D on D.lintProductTypeId=P.lintProductTypeId
where P.intProductId = @productId";
            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.QueryFirstOrDefault<ProductModel>(sql, new { productId = productId }, connectionScope.Transaction);
            }
        }

        /// <summary>
        /// A null publisherId keeps only products with no producer rather than ignoring the
        /// publisher. Rows come back as objects with a Name column.
        /// </summary>
        public IEnumerable<object> SuggestProductName(string query, int? publisherId)
        {
            var sql = @"select DISTINCT top 50
                    p.txtName Name
                from tblProduct p
                    where p.bolValid = 1 
                    " + StringLib.LikeFilterWoDiacritics("txtName", query) + @" and " + (publisherId.HasValue ? "lintProducerCompanyId = @publisherId" : "lintProducerCompanyId is null");

            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.Query<object>(sql, new { publisherId = publisherId }, connectionScope.Transaction);
            }
        }

        /// <summary>
        /// Lists distinct non-null values of column fieldName for products whose txtName matches
        /// productName. It keeps values that contain query, ignoring case and accents, and a null
        /// or empty query keeps them all. A fieldName failing ColumnNamePattern returns an empty
        /// sequence without querying.
        /// </summary>
        public IEnumerable<object> SuggestProductProperty(string query, string fieldName, string productName)
        {
            if (string.IsNullOrEmpty(fieldName) || !ColumnNamePattern.IsMatch(fieldName))
            {
                return Enumerable.Empty<object>();
            }

            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.Query<object>("SELECT DISTINCT " + fieldName + " Name " +
                                                    "FROM tblProduct " +
                                                    "WHERE txtName LIKE N''+ @productName + '' " +
                                                    "AND NOT(" + fieldName + " IS NULL) " +
                                                    "and (" + fieldName + " LIKE N'%' + @query + N'%' COLLATE Latin1_General_CI_AI OR @query IS NULL OR @query = '') " +
                                        " ORDER BY " + fieldName, new { query=query, fieldName=fieldName, productName= productName}, connectionScope.Transaction);
            }
        }

        /// <summary>
        /// Counts valid component rows whose package is productId, giving 0 when the product has
        /// none.
        /// </summary>
        public int GetProductPackageComponentsCount(int productId)
        {
            const string sql = "select count(lintProductId) from tblProductPack where lintProductPackId = @productId and bolValid = 1";
            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.QueryFirstOrDefault<int>(sql, new { productId = productId }, connectionScope.Transaction);
            }
        }

        /// <summary>
        /// A product counts as custom when txtCertifiedBy is null; the result is false when no
        /// listed id returns a row.
        /// </summary>
        public bool IsAnyProductCustom(List<int> list)
        {
            const string sql = "select TOP 1 1 from tblProduct where txtCertifiedBy is null and intProductId in @list";
            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.QueryFirstOrDefault<bool>(sql, new { list = list }, connectionScope.Transaction);
            }
        }

        /// <summary>
        /// Returns distinct combinations of state, supported version and rejection date rather than
        /// one row per product; three products sharing all three values give a single row.
        /// </summary>
        public List<ProductStatusModel> GetStatusMultiple(List<int> productIds)
        {
            const string sql = @"select distinct ProductStateId Status, SupportedVersion ApprovedVersion, ProductRejectedFrom WillBeRetiredDate  from tblProduct where intProductId in @productIds";
            using (var connectionScope = ConnectionScope.Get())
            {
                return connectionScope.Connection.Query<ProductStatusModel>(sql, new { productIds = productIds }, connectionScope.Transaction)?.AsList();
            }
        }
    }
}
