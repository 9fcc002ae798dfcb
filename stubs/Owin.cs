// Stand-in for the Owin, Microsoft.Owin and Microsoft.AspNet.WebApi.Owin packages, which no
// registry serves here: the members this service and its transport use.
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware);
    }

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>Serves the Web API that the configuration describes.</summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            // The package's UseWebApi registers an adapter type that wraps an HttpServer and
            // bridges OWIN requests to it; this stub hands the HttpServer itself to Use.
            return app.Use(new HttpServer(configuration));
        }
    }
}

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
    }

    public interface IOwinRequest
    {
        IPrincipal User { get; set; }
        CancellationToken CallCancelled { get; set; }
    }

    public class OwinContext : IOwinContext
    {
        public IOwinRequest Request { get; } = new OwinRequest();
    }

    public class OwinRequest : IOwinRequest
    {
        public IPrincipal User { get; set; }
        public CancellationToken CallCancelled { get; set; }
    }
}

namespace Microsoft.Owin.Logging
{
    public interface ILoggerFactory
    {
    }
}

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        private const string OwinContextKey = "MS_OwinContext";

        public static Microsoft.Owin.IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            return request.Properties.TryGetValue(OwinContextKey, out var context) ? (Microsoft.Owin.IOwinContext)context : null;
        }

        public static void SetOwinContext(this HttpRequestMessage request, Microsoft.Owin.IOwinContext context)
        {
            request.Properties[OwinContextKey] = context;
        }
    }
}
