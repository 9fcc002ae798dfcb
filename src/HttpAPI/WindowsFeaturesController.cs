/*
 * Serves POST windowsfeatures/check, passing the posted feature list to the injected installer and
 * returning its FeatureCheckResult report unchanged.
 */
using Docker.Core.BackendAPI;
using Docker.Core.Features;
using System.Web.Http;

namespace Docker.Service.HttpAPI
{
    [RoutePrefix("windowsfeatures")]
    public class WindowsFeaturesController : ApiController
    {
        private readonly IInstaller _installer;

        public WindowsFeaturesController(IInstaller installer)
        {
            _installer = installer;
        }

        /// <summary>
        /// Check Windows features status for Windows containers
        /// </summary>
        [Route("check"), HttpPost]
        public FeatureCheckResult Check([FromBody] WindowsFeature[] windowsFeatures)
        {
            // No filtering happens here; the posted array goes to GetFeatureReport as given.
            return _installer.GetFeatureReport(windowsFeatures);
        }
    }
}
