using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Microsoft.ApplicationInsights;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
	public class HealthStatusController : Controller
	{
		/// <summary>
		/// Returns no body with StatusCode = 204 for healthy state.
		/// Otherwise it returns no body with StatusCode = 500.
		/// Because it is used as a Health Check for internal load balancer health check, it has to return appropriate info.
		/// This action will check:
		/// - database conection
		/// - possibility to reach CustomApps
		/// </summary>
		[AllowAnonymous]
		[AsyncTimeout(30 * 1000)]
		public async Task<ActionResult> Index(CancellationToken cancellationToken)
		{
			try
			{
				// The database is checked first, and its failure skips the CustomApps call.
				CheckDatabase();
				await CheckCustomApps(cancellationToken);

				return new HttpStatusCodeResult(HttpStatusCode.NoContent);
			}
			catch (Exception ex)
			{
				// The exception is tracked in Application Insights, while the load balancer only
				// sees 500.
				var client = new TelemetryClient();
				client.TrackException(ex);
			}

			return new HttpStatusCodeResult(HttpStatusCode.InternalServerError);
		}

		private static void CheckDatabase()
		{
			using (var scope = ConnectionScope.Get())
			{
				// The rows are unused; the check passes as long as the query does not throw.
				Dapper.SqlMapper.Query(scope.Connection, "SELECT * FROM tDb", transaction: scope.Transaction);
			}
		}


		private static async Task CheckCustomApps(CancellationToken cancellationToken)
		{
			var customAppsWebServiceUrl = API.Common.DbProperty.CustomAppsWebServiceUrl;
			if (string.IsNullOrEmpty(customAppsWebServiceUrl))
				return; //skip check if url is not defined in db properties

			var httpClient = new HttpClient();
			var response = await httpClient.GetAsync(new Uri(customAppsWebServiceUrl), cancellationToken);

			// Any non-2xx status marks the instance unhealthy, and the response body is read
			// synchronously into the message.
			if (!response.IsSuccessStatusCode)
				throw new Exception($"CustomApps WebService encountered error or is not available at '{customAppsWebServiceUrl}'. Check URL in 'CustomAppsWebService.Url' property in "
					+ $"tProperty table and whether service is running. Detailed error: {response.Content.ReadAsStringAsync().Result}");
		}
	}
}
