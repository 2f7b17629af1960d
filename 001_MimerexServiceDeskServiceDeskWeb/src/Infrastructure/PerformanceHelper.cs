/*
 * Puts performance-tracking data on HTTP responses. One header carries the operation type as its
 * integer value, and a second carries the operation data serialized as JSON, with a Device entry
 * appended first. RemovePerformanceHeaders takes those same two headers off a response again.
 */
using System.Collections.Generic;
using Mimerex.Global.Performance.Models;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public  class PerformanceHelper
    {
        public static readonly string OperationIdHeaderName = "Mimerex-Performance-OperationId";
        public static readonly string OperationDataHeaderName = "Mimerex-Performance-OperationData";
        public static readonly string ServerDurationHeaderName = "Mimerex-Performance-ServerDuration";
        public static readonly string OperationStartedHeaderName = "Mimerex-Performance-OperationStart";

        public static void AddPerformanceHeaders(HttpResponseBase response, AppOperation.OperationType operType,
            List<AppOperationData> data, Controller controller)
        {
            // Casting the enum to int puts its numeric value in the header, not its name.
            response.AddHeader(OperationIdHeaderName, ((int) operType).ToString());

            var
                jsSerializer = new
                    JavaScriptSerializer();

            // This appends to the caller's list, so the Device entry stays in it after the call,
            // and a second call on the same list adds another one.
            data.Add(new AppOperationData() {DataName = "Device", TextDataValue = controller.GetDeviceType()});

            response.AddHeader(OperationDataHeaderName, jsSerializer.Serialize(data));
        }
        
        public static void RemovePerformanceHeaders(HttpResponse response)
        {
            response.Headers.Remove(OperationIdHeaderName);
            response.Headers.Remove(OperationDataHeaderName);
        }
    }
}
