/*
 * Serves POST startmode/{startMode}, setting the Windows service's startup type to auto or demand
 * by running sc.exe config.
 */
using System;
using System.Diagnostics;
using System.Web.Http;

namespace Docker.Service.HttpAPI
{
    public class StartModeController : ApiController
    {
        private readonly AppMode _appMode;
        private const string StartModeAuto = "auto";
        private const string StartModeDemand = "demand";


        public StartModeController(AppMode appMode)
        {
            _appMode = appMode;
        }

        [HttpPost]
        [Route("startmode/{startMode}")]
        public IHttpActionResult StartMode(string startMode)
        {
            string startModeSC;

            // Matching is case-insensitive, so AUTO and Demand are accepted; any other value
            // throws FormatException before sc.exe runs.
            switch (startMode.ToLowerInvariant())
            {
                case StartModeAuto:
                    startModeSC = StartModeAuto;
                    break;
                case StartModeDemand:
                    startModeSC = StartModeDemand;
                    break;
                default:
                    throw new FormatException("Unrecognized start mode " + startMode);
            }

            try
            {
                var serviceName = _appMode.IsDev() ? "com.docker.service-dev" : "com.docker.service";
                // Builds, for example, config com.docker.service start=auto. The process is
                // disposed without waiting, so sc.exe's exit status is never observed, and only a
                // failure to launch it produces a 500.
                Process.Start("sc.exe", "config " + serviceName + " start=" + startModeSC)?.Dispose();
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            return Ok();
        }
    }
}
