/*
 * Sets up data access and model validation at startup and can then check the database. It installs
 * a context provider that resolves its connection string from the current request's host, and
 * swaps in custom model metadata. Required and string-length checks use localized validation.
 * Finally it can verify database connectivity and version.
 */
using Mimerex.Context;
using Mimerex.Context.Provider;
using Mimerex.Global;
using Mimerex.Global.Connection;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp
{
    public class DatabaseConfig
    {
        public static void Prepare(bool checkDbVersion = true)
        {
            // connection provider for every http requesst
            MimerexContext.DbContextProvider = new AsyncDbContextProvider(new Func<string>(() => ConnectionStringHelper.GetConnectionString(GetCurrentDomain())));

            ModelMetadataProviders.Current = new TicketMetadataProvider();

            ExternalResourceDataAnnotationsValidator.ResourceType = typeof(Localization);
            DataAnnotationsModelValidatorProvider.RegisterAdapter(typeof(RequiredAttribute), typeof(ExternalResourceDataAnnotationsValidator));
            DataAnnotationsModelValidatorProvider.RegisterAdapter(typeof(StringLengthAttribute), typeof(ExternalResourceDataAnnotationsValidator));

            if (checkDbVersion)
            {
                CheckDbConnAndVersion();
            }
        }

        /// <summary>
        /// Any exception, such as a null HttpContext.Current outside a request, yields null, which
        /// is then handed to GetConnectionString.
        /// </summary>
        private static string GetCurrentDomain()
        {
            try
            {
                return HttpContext.Current.Request.Url.DnsSafeHost;
            }
            catch { return null; }
        }

        private static void CheckDbConnAndVersion()
        {
            if (Multitenant.IsEnabled)
            {
                Db.CheckDbVersionMultitenant();
            }
            else
            {
                // Without multitenancy, one scope's legacy connection is checked, and the using
                // block disposes the scope afterwards.
                using (ScopeInfo scopeInfo = ConnectionScope.Get())
                {
                    Db.CheckDbVersion(scopeInfo.LegacyConnection, null);
                }
            }
        }
    }
}
