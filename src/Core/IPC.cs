using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Di;
using Docker.Core.Logging;

namespace Docker.Core.IPC
{
    [ImplementedBy(typeof(DockerUsersGroup))]
    public interface IDockerUsersGroup
    {
        SecurityIdentifier Sid { get; }
    }

    /// <summary>
    /// The local group whose members may open the service's pipe.
    /// </summary>
    public class DockerUsersGroup : IDockerUsersGroup
    {
        public SecurityIdentifier Sid => (SecurityIdentifier)new NTAccount("docker-users").Translate(typeof(SecurityIdentifier));
    }

    /// <summary>
    /// Logs each request with the calling user that the transport put into its OWIN context.
    /// </summary>
    public class Server : DelegatingHandler
    {
        private readonly Logger _logger = new Logger(typeof(Server));
        private readonly string _name;

        public Server(string name)
        {
            _name = name;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var user = request.GetOwinContext()?.Request.User?.Identity?.Name;
            _logger.Info($"{_name}: {request.Method} {request.RequestUri.AbsolutePath} from {user}");
            return base.SendAsync(request, cancellationToken);
        }
    }
}
