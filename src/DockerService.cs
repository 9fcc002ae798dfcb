using System;
using System.Linq;
using System.ServiceProcess;
using Docker.Core.Di;
using Docker.Core.IPC;
using Docker.Core.Logging;

namespace Docker.Service
{
    /// <summary>
    /// The Windows service: serves the HTTP API on the named pipe that bears its name.
    /// </summary>
    public class DockerService : ServiceBase
    {
        private readonly Logger _logger = new Logger(typeof(DockerService));
        private readonly bool _dev;
        private IDisposable _server;

        public DockerService(bool dev)
        {
            _dev = dev;
            ServiceName = dev ? "com.docker.service-dev" : "com.docker.service";
        }

        public static void Main(string[] args)
        {
            Run(new DockerService(args.Contains("--dev")));
        }

        protected override void OnStart(string[] args)
        {
            _logger.Info($"Starting {ServiceName}");
            var injector = new Injector(new HttpServerModule(_dev));
            _server = HttpAPI.Server.Start(ServiceName, injector.Get<IDockerUsersGroup>(), new ServiceActivator(injector));
        }

        protected override void OnStop()
        {
            _server?.Dispose();
        }
    }
}
