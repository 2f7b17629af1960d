using System;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.AM.Exceptions;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM
{
    /// <summary>
    /// Software products (tblProduct), packages and their components (tblProductPack). A product
    /// of the software library is certified (txtCertifiedBy set); one made by users is custom.
    /// </summary>
    public static class Product
    {
        public static tblProduct GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<tblProduct>("select * from tblProduct where intProductId = @id", new { id }, scope.Transaction);
            }
        }

        public static bool IsCertifiedByMIMEREX(int productId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>("select count(*) from tblProduct where intProductId = @productId and txtCertifiedBy is not null", new { productId }, scope.Transaction) > 0;
            }
        }

        /// <summary>
        /// Stores the product (new when it has no id yet) and returns its id. Two products may not
        /// share name, version and edition.
        /// </summary>
        public static int CreateOrUpdate(tblProduct product)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (scope.Connection.ExecuteScalar<int>(@"select count(*) from tblProduct where intProductId <> @id and txtName = @name
and isnull(txtVersion, '') = isnull(@version, '') and isnull(txtEdition, '') = isnull(@edition, '')",
                    new { id = product.intProductId, name = product.txtName, version = product.txtVersion, edition = product.txtEdition }, scope.Transaction) > 0)
                {
                    throw new ProductIsNotUniqueException("A product with this name, version and edition already exists.");
                }
                if (product.intProductId == 0)
                {
                    // A new product starts as unclassified.
                    product.ProductStateId = 1;
                    product.intProductId = (int)scope.Connection.Insert(product, scope.Transaction);
                }
                else
                {
                    // The form carries neither the state (the status dialog's columns) nor bolValid and
                    // txtCertifiedBy: they keep their stored values.
                    var stored = GetById(product.intProductId);
                    product.ProductStateId = stored.ProductStateId;
                    product.SupportedVersion = stored.SupportedVersion;
                    product.ProductRejectedFrom = stored.ProductRejectedFrom;
                    product.ProductStateModifiedPersonId = stored.ProductStateModifiedPersonId;
                    product.bolValid = stored.bolValid;
                    product.txtCertifiedBy = stored.txtCertifiedBy;
                    scope.Connection.Update(product, scope.Transaction);
                }
                return product.intProductId;
            }
        }

        /// <summary>Deletes a product that no licence and no installation uses.</summary>
        public static void Delete(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (scope.Connection.ExecuteScalar<int>("select count(*) from tblLicHist where lintProductId = @id", new { id }, scope.Transaction)
                    + scope.Connection.ExecuteScalar<int>("select count(*) from tblInstHist where lintProductId = @id", new { id }, scope.Transaction) > 0)
                {
                    throw new InvalidOperationException("The product is used by licences or installations.");
                }
                scope.Connection.Execute("delete from tblProductPack where lintProductPackId = @id or lintProductId = @id", new { id }, scope.Transaction);
                scope.Connection.Execute("delete from LicDowngrade where ProductId = @id", new { id }, scope.Transaction);
                scope.Connection.Execute("delete from tblProduct where intProductId = @id", new { id }, scope.Transaction);
            }
        }

        /// <param name="status">ProductState id.</param>
        public static void ChangeStatus(int productId, int status, string approvedVersion, DateTime? willBeRetired)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(@"update tblProduct set ProductStateId = @status, SupportedVersion = @approvedVersion,
ProductRejectedFrom = @willBeRetired, ProductStateModifiedPersonId = @personId where intProductId = @productId",
                    new { productId, status, approvedVersion, willBeRetired, personId = PersonPrincipal.CurrentPersonId }, scope.Transaction);
            }
        }

        /// <param name="personId">The person who changes the package.</param>
        public static void AddPackageComponent(int packageId, int componentId, int personId)
        {
            if (packageId == componentId)
            {
                throw new InvalidOperationException("A package cannot be its own component.");
            }
            using (var scope = ConnectionScope.Get())
            {
                if (scope.Connection.ExecuteScalar<int>("select count(*) from tblProductPack where lintProductPackId = @packageId and lintProductId = @componentId", new { packageId, componentId }, scope.Transaction) == 0)
                {
                    scope.Connection.Execute("insert into tblProductPack (lintProductPackId, lintProductId, bolValid) values (@packageId, @componentId, 1)", new { packageId, componentId }, scope.Transaction);
                }
            }
        }

        /// <param name="personId">The person who changes the package.</param>
        public static void RemovePackageComponent(int packageId, int componentId, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("delete from tblProductPack where lintProductPackId = @packageId and lintProductId = @componentId", new { packageId, componentId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Moves the licences, installations and package entries of a custom product to a
        /// certified one and deletes the custom product.
        /// </summary>
        public static void ReplaceWithCertified(int productId, int certifiedProductId)
        {
            if (!IsCertifiedByMIMEREX(certifiedProductId))
            {
                throw new InvalidOperationException("The product to replace with is not certified.");
            }
            using (var scope = ConnectionScope.Get())
            {
                var parameters = new { productId, certifiedProductId };
                scope.Connection.Execute("update tblLicHist set lintProductId = @certifiedProductId where lintProductId = @productId", parameters, scope.Transaction);
                scope.Connection.Execute("update tblInstHist set lintProductId = @certifiedProductId where lintProductId = @productId", parameters, scope.Transaction);
                scope.Connection.Execute("update LicDowngrade set ProductId = @certifiedProductId where ProductId = @productId", parameters, scope.Transaction);
                scope.Connection.Execute("update tblProductPack set lintProductId = @certifiedProductId where lintProductId = @productId", parameters, scope.Transaction);
                scope.Connection.Execute("update tblProductPack set lintProductPackId = @certifiedProductId where lintProductPackId = @productId", parameters, scope.Transaction);
                scope.Connection.Execute("delete from ProductValidationQueue where ProductId = @productId", parameters, scope.Transaction);
                scope.Connection.Execute("delete from tblProduct where intProductId = @productId", parameters, scope.Transaction);
            }
        }

        /// <summary>Queues a custom product for adding to the software library (once).</summary>
        public static void AddCustomProductToValidationQueueTable(int productId)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (scope.Connection.ExecuteScalar<int>("select count(*) from ProductValidationQueue where ProductId = @productId", new { productId }, scope.Transaction) == 0)
                {
                    scope.Connection.Execute("insert into ProductValidationQueue (ProductId, CreatedDate) values (@productId, GETUTCDATE())", new { productId }, scope.Transaction);
                }
            }
        }
    }
}
