/*
 * Reads and writes integration settings by passing straight through to DbProperty static
 * properties: the asset and custom apps web service URLs, the REST API URL, and the OCR endpoint,
 * key and processing start date. Each getter has a matching setter for the same property. Nothing
 * here validates, trims or caches values, so whatever DbProperty does on read and write applies
 * directly.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using HtmlAgilityPack;
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    public class SettingsService : ISettingsService
    {
        #region Get
        public string GetAssetWebServiceUrl()
        {
            return DbProperty.AssetWebService_Url;
        }
        public string GetCustomAppsWebServiceUrl()
        {
            return DbProperty.CustomAppsWebServiceUrl;
        }
        public string GetRestApiUrl()
        {
            return DbProperty.RestApiUrl;
        }
        /// <summary>
        /// The OCR endpoint and key map onto DbProperty's Azure Computer Vision settings.
        /// </summary>
        public string GetOcrEndpointUrl()
        {
            return DbProperty.AzureComputerVisionEndpointUrl;
        }
        public string GetOcrKey()
        {
            return DbProperty.AzureComputerVisionKey;
        }
        /// <summary>
        /// Nullable, so a missing start date comes back as null rather than a default date.
        /// </summary>
        public DateTime? GetOcrStartDate()
        {
            return DbProperty.OcrProcessingFromDate;
        }
        #endregion
        #region Set
        public void SetAssetWebServiceUrl(string url)
            => DbProperty.AssetWebService_Url = url;
        public void SetCustomAppsWebServiceUrl(string url)
            => DbProperty.CustomAppsWebServiceUrl = url;
        public void SetRestApiUrl(string url)
            => DbProperty.RestApiUrl = url;
        public void SetOcrEndpointUrl(string url)
            => DbProperty.AzureComputerVisionEndpointUrl = url;
        public void SetOcrKey(string key)
            => DbProperty.AzureComputerVisionKey = key;
        /// <summary>
        /// A null date is stored as given, with no fallback.
        /// </summary>
        public void SetOcrStartDate(DateTime? date)
            => DbProperty.OcrProcessingFromDate = date;
        #endregion
    }
}
