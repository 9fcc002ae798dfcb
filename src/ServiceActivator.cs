using System;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using Docker.Core.Di;

namespace Docker.Service
{
    /// <summary>
    /// Builds each request's controller through the injector.
    /// </summary>
    public class ServiceActivator : IHttpControllerActivator
    {
        private readonly Injector _injector;

        public ServiceActivator(Injector injector)
        {
            _injector = injector;
        }

        public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
        {
            return (IHttpController)_injector.Create(controllerType);
        }
    }
}
