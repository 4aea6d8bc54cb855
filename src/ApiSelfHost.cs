using System;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.SelfHost;

namespace VALNEVIK.AccountRight.API.Core.Hosting
{
    /// <summary>
    /// Self-hosts the API over HTTP with ASP.NET Web API; one server at a time.
    /// </summary>
    public static class ApiSelfHost
    {
        private static HttpSelfHostServer server;

        public static async Task Start(string address, ApiExecutionContext apiContext,
            Action<HttpSelfHostConfiguration, HttpSelfHostServer> started,
            long maxReceivedMessageSize, HostNameComparisonMode hostNameComparisonMode)
        {
            var configuration = new HttpSelfHostConfiguration(address)
            {
                MaxReceivedMessageSize = maxReceivedMessageSize,
                HostNameComparisonMode = hostNameComparisonMode
            };
            configuration.Properties[typeof(ApiExecutionContext)] = apiContext;
            configuration.Routes.MapHttpRoute("DefaultApi", "{controller}/{id}", new { id = RouteParameter.Optional });

            var selfHostServer = new HttpSelfHostServer(configuration);
            server = selfHostServer;
            // The callback is only told of a server that opened; a failure to open faults the task.
            await selfHostServer.OpenAsync();
            started(configuration, selfHostServer);
        }

        public static void Stop()
        {
            if (server == null)
            {
                return;
            }

            server.CloseAsync().Wait();
            server.Dispose();
            server = null;
        }
    }
}
