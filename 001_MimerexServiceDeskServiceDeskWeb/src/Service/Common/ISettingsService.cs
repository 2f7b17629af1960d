using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    /// <summary>
    /// Global settings for service endpoints and OCR; each value has a matching getter and setter.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Gets asset web service url
        /// </summary>
        string GetAssetWebServiceUrl();

        /// <summary>
        /// Gets custom apps web service url
        /// </summary>
        string GetCustomAppsWebServiceUrl();

        /// <summary>
        /// Gets ocr endpoint url
        /// </summary>
        string GetOcrEndpointUrl();

        /// <summary>
        /// Gets ocr key
        /// </summary>
        string GetOcrKey();

        /// <summary>
        /// Gets ocr start date
        /// </summary>
        DateTime? GetOcrStartDate();

        /// <summary>
        /// Gets rest api url
        /// </summary>
        string GetRestApiUrl();

        /// <summary>
        /// Sets asset web service url
        /// </summary>
        void SetAssetWebServiceUrl(string amWsUrl);

        /// <summary>
        /// Sets custom apps web service url
        /// </summary>
        void SetCustomAppsWebServiceUrl(string caWsUrl);

        /// <summary>
        /// Sets ocr endpoint url
        /// </summary>
        void SetOcrEndpointUrl(string url);

        /// <summary>
        /// Sets ocr key
        /// </summary>
        void SetOcrKey(string key);

        /// <summary>
        /// Sets ocr start date
        /// </summary>
        void SetOcrStartDate(DateTime? date);

        /// <summary>
        /// Sets rest api url
        /// </summary>
        void SetRestApiUrl(string restApiUrl);
    }
}
