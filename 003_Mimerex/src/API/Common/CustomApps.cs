using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Mimerex.API.Common.Exceptions;
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.API.Common.Model.CustomApps.Requests;
using Newtonsoft.Json;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Custom applications run in their own web service (property CustomAppsWebService.Url). Each
    /// operation is an HTTP POST of the request as JSON to the service address followed by the
    /// operation's name; the answer is the result as JSON. A service that is not set, can't be
    /// reached or fails raises CustomAppsWebServiceNotAvailableException.
    /// </summary>
    public static class CustomApps
    {
        public static IEnumerable<EntityCommandShowResult> GetEntityCustomCommands(GetCustomEntityCommandRequest request)
        {
            return Call<List<EntityCommandShowResult>>("GetEntityCustomCommands", request) ?? new List<EntityCommandShowResult>();
        }

        public static IEnumerable<EntityTabShowResult> GetEntityCustomTabs(GetCustomEntityTabRequest request)
        {
            return Call<List<EntityTabShowResult>>("GetEntityCustomTabs", request) ?? new List<EntityTabShowResult>();
        }

        public static CommandResult RunEntityCustomCommand(RunCustomEntityCommandRequest request)
        {
            return Call<CommandResult>("RunEntityCustomCommand", request) ?? new CommandResult();
        }

        /// <summary>
        /// Sends the request to the operation of the service and returns its answer (default when
        /// the answer is empty).
        /// </summary>
        public static TResult Call<TResult>(string operation, object request)
        {
            string url = DbProperty.CustomAppsWebServiceUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new CustomAppsWebServiceNotAvailableException("The custom applications web service address (property CustomAppsWebService.Url) is not set.");
            }
            string address = url.TrimEnd('/') + "/" + operation;
            string answer;
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    answer = client.UploadString(address, "POST", JsonConvert.SerializeObject(request));
                }
            }
            catch (WebException e)
            {
                throw new CustomAppsWebServiceNotAvailableException("The custom applications web service at '" + address + "' is not available: " + e.Message, e);
            }
            return string.IsNullOrWhiteSpace(answer) ? default(TResult) : JsonConvert.DeserializeObject<TResult>(answer);
        }
    }
}
