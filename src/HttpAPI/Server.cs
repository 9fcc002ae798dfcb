using Docker.Core.IPC;
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using HttpOverStream;
using HttpOverStream.NamedPipe;
using HttpOverStream.Server.Owin;
using Microsoft.Owin.Logging;
using Docker.Core.Logging;
using Docker.Core;
using Newtonsoft.Json.Serialization;
using Owin;

namespace Docker.Service.HttpAPI
{
    public static class Server
    {
        /// <summary>
        /// Open web server
        /// </summary>
        /// <param name="pipeName">Name of the named pipe</param>
        /// <param name="dockerUsersGroup">user or group allowed to connect to named pipe</param>
        /// <param name="serviceActivator">IHttpControllerActivator</param>
        /// <param name="loggerFactory">logger factory</param>
        /// <returns>server disposable</returns>
        public static IDisposable Start(string pipeName, IDockerUsersGroup dockerUsersGroup, IHttpControllerActivator serviceActivator = null, ILoggerFactory loggerFactory = null)
        {
            // Only the docker users group and the account running the service may open the pipe.
            PipeSecurity pipeSecurity = new PipeSecurity();
            PipeAccessRule dockerUsersAccessRule = new PipeAccessRule(dockerUsersGroup.Sid, PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(dockerUsersAccessRule);

            // Grant the current user full control
            PipeAccessRule currentUserAccessRule = new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(currentUserAccessRule);

            var startupAction = new Action<IAppBuilder>(appBuilder => { appBuilder.UseWebApi(GetConfiguration(serviceActivator)); });
            // The listener serves HTTP over the named pipe instead of a TCP port.
            var listener = new NamedPipeListener(pipeName, null, pipeSecurity);

            return CustomListenerHost.Start(startupAction, listener);
        }

        private static HttpConfiguration GetConfiguration(IHttpControllerActivator serviceActivator)
        {
            HttpConfiguration config = new HttpConfiguration();
            // Attribute routes are mapped first, with the conventional route as a fallback for
            // controllers without them.
            config.MapHttpAttributeRoutes();
            config.Routes.MapHttpRoute(
                name: "WebApi",
                routeTemplate: "{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            // JSON property names go out in camelCase, which clients must expect.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            // Fix the serialization to the newer JSON serializer. See https://github.com/dotnet/aspnetwebstack/issues/198
            config.Formatters.JsonFormatter.UseDataContractJsonSerializer = false;

            // Replace default error handler by our own
            config.Services.Replace(typeof(System.Web.Http.ExceptionHandling.IExceptionHandler), new HttpServerExceptionSerializer());

            if (serviceActivator != null)
            {
                // The activator supplies controller constructor dependencies; without it only
                // parameterless controllers can be built.
                config.Services.Replace(typeof(IHttpControllerActivator), serviceActivator);
            }

            // Add handler to extract user information from each request
            config.MessageHandlers.Add(new Docker.Core.IPC.Server("ServiceAPI"));

            return config;
        }
    }
}
