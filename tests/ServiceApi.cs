/*
 * Tests create one ServiceApi each, call endpoints through Get and Post, which block on the result
 * so tests stay synchronous, and fetch from Injector the stubs the endpoints act on. Parallel test
 * runs are turned off for the whole assembly because tests change process-wide state such as the
 * current directory, PATH and shared default folders.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Docker.Core.Di;
using Docker.Service.HttpAPI;
using Microsoft.Owin;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Docker.Service.Tests
{
    /// <summary>
    /// The service's web configuration, as Server.Start builds it with the service's own injector
    /// and activator, served in memory; each request carries the OWIN context that the pipe
    /// transport attaches, with the current user as the caller.
    /// </summary>
    public class ServiceApi
    {
        public Injector Injector { get; } = new Injector(new HttpServerModule(false));
        public HttpClient Client { get; }

        public ServiceApi()
        {
            // If GetConfiguration is renamed or its parameters change, this lookup finds nothing
            // or Invoke fails, and every test fails in its constructor.
            var getConfiguration = typeof(Server).GetMethod("GetConfiguration", BindingFlags.NonPublic | BindingFlags.Static);
            var configuration = (HttpConfiguration)getConfiguration.Invoke(null, new object[] { new ServiceActivator(Injector) });
            Client = new HttpClient(new Transport(new HttpServer(configuration))) { BaseAddress = new Uri("http://localhost/") };
        }

        public static string CreateTempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        public HttpResponseMessage Get(string path)
        {
            return Client.GetAsync(path).Result;
        }

        public HttpResponseMessage Post(string path, object body = null)
        {
            // A null body is sent as {} rather than as empty content, so every POST carries a JSON
            // object.
            return Client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body ?? new object()), Encoding.UTF8, "application/json")).Result;
        }

        private class Transport : DelegatingHandler
        {
            public Transport(HttpMessageHandler inner) : base(inner)
            {
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The nested initializer sets User and CallCancelled on the OwinRequest the
                // context already holds rather than replacing it.
                request.SetOwinContext(new OwinContext { Request = { User = new WindowsPrincipal(WindowsIdentity.GetCurrent()), CallCancelled = cancellationToken } });
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
