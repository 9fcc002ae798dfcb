/*
 * Serves the app version by converting the injected IVersion into a VersionModel on each GET.
 */
using Docker.Core;
using Docker.Core.BackendAPI;
using System.Web.Http;

namespace Docker.Service.HttpAPI
{
    [RoutePrefix("version")]
    public class VersionController : ApiController
    {
        private readonly IVersion _version;

        public VersionController(IVersion version)
        {
            _version = version;
        }

        [HttpGet]
        public VersionModel Version()
        {
            // A fresh model is built per request from the current IVersion.
            return VersionModel.FromVersion(_version);
        }
    }
}
