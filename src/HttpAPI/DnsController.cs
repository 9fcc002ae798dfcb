/*
 * Exposes a POST dns/refresh-hosts endpoint that passes straight to the injected updater's
 * UpdateHosts and returns no body.
 */
using Docker.Core.DNS;
using System.Web.Http;

namespace Docker.Service.HttpAPI
{
    [RoutePrefix("dns")]
    public class DnsController : ApiController
    {
        private readonly IDnsUpdater _updater;

        public DnsController(IDnsUpdater updater)
        {
            _updater = updater;
        }

        [Route("refresh-hosts"), HttpPost]
        public void RefreshHosts()
        {
            _updater.UpdateHosts();
        }
    }
}
