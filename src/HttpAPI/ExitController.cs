/*
 * Serves GET exit by replying OK at once, then stopping the Windows service from a background task
 * five seconds later.
 */
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Http;

namespace Docker.Service.HttpAPI
{
    public class ExitController : ApiController
    {
        private readonly AppMode _appMode;

        public ExitController(AppMode appMode)
        {
            _appMode = appMode;
        }

        [HttpGet]
        [Route("exit")]
        public IHttpActionResult Exit()
        {
            Task.Run(() =>
            {
                Task.Delay(5000).Wait(); // Give the server enough time to reply to the backend.
                // Dev mode selects the -dev service name, the same choice StartModeController
                // makes when it reconfigures the service.
                var serviceName = _appMode.IsDev() ? "com.docker.service-dev" : "com.docker.service";
                var serviceController = new ServiceController(serviceName);
                serviceController.Stop();
            }).ConfigureAwait(false);

            return Ok();
        }
    }
}
