/*
 * Serves the windowscontainers routes that start, stop, destroy and query the Windows Docker
 * daemon together with containerd and buildkitd. Every route first reads the install settings and
 * answers 403 when Windows containers are switched off there or the file cannot be read. Start
 * resolves the caller's profile and lets locked admin settings override the daemon JSON and port.
 * It then resets ACLs on the daemon roots named in that JSON, copies the user's certificates into
 * the daemon's folder, clears any leftover daemon and launches the processes. Destroy resets ACLs
 * on the default data root before deleting the data folders.
 */
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.WindowsDaemon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http;
using Docker.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Docker.Service.HttpAPI
{
    [RoutePrefix("windowscontainers")]
    public class WindowsContainersController : ApiController
    {
        private readonly ICertd _certd;
        private readonly IContainerEngineHelper _containerEngineHelper;
        private readonly IWindowsDockerDaemon _windowsDockerDaemon;
        private readonly IWindowsContainerd _windowsContainerd;
        private readonly IWindowsBuildkitd _windowsBuildkitd;
        private readonly Logger _logger = new Logger(typeof(WindowsContainersController));

        public WindowsContainersController(
            ICertd certd,
            IContainerEngineHelper containerEngineHelper,
            IWindowsDockerDaemon windowsDockerDaemon,
            IWindowsContainerd windowsContainerd,
            IWindowsBuildkitd windowsBuildkitd)
        {
            _certd = certd;
            _containerEngineHelper = containerEngineHelper;
            _windowsDockerDaemon = windowsDockerDaemon;
            _windowsContainerd = windowsContainerd;
            _windowsBuildkitd = windowsBuildkitd;
        }

        /// <summary>
        /// Start the Windows Containers Daemon
        /// </summary>
        /// <param name="request">Data for starting</param>
        [Route("start"), HttpPost]
        public IHttpActionResult Start([FromBody] WindowsContainerStartRequest request)
        {
            if (IsWindowsContainersRestricted())
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {         
                // Obtain user profile path for current request user.
                var owinContext = Request.GetOwinContext();
                // The cast yields null for a non-Windows identity; GetProfilePath then throws, and
                // the catch below turns that into a 500.
                var windowsIdentity = owinContext.Request.User.Identity as WindowsIdentity;
                _logger.Info("Finding user profile path for the current request.");
                var profilePath = UserProfile.GetProfilePath(windowsIdentity);

                // Check if automatic permission rules are enabled. Use the JSON if needed.
                AdminSettings adminSettings = AdminSettings.ReadAdminSettings(profilePath);
                // The request's JSON is replaced only when admin settings lock the daemon options
                // and supply a non-empty value; an unlocked or empty setting leaves the request's
                // choice.
                var daemonJSON = request.DaemonJSON;
                if (adminSettings?.WindowsContainers?.DockerDaemonOptions != null && adminSettings.WindowsContainers.DockerDaemonOptions.Locked && !string.IsNullOrEmpty(adminSettings.WindowsContainers.DockerDaemonOptions.Value))
                {
                    daemonJSON = adminSettings.WindowsContainers.DockerDaemonOptions.Value;
                }

                // A locked proxy setting forces its Windows dockerd port even when the request
                // passes its own.
                var port = request.OverrideWindowsDockerdPort;
                if (adminSettings?.Proxy != null && adminSettings.Proxy.Locked)
                {
                    port = adminSettings.Proxy.WindowsDockerdPort;
                }

                // Reset permissions so Docker Desktop user can rebuild/write in the daemon data-root
                FixPermissions(Paths.DefaultWindowsDaemonDataRoot);
                // Fix permissions folder if user set a custom location for Docker daemon data or root
                FixPermissions(GetPathFromJSON(daemonJSON, "data-root"));
                // Each custom root is fixed only when its key is present in the effective JSON;
                // otherwise GetPathFromJSON returns null and FixPermissions skips it.
                FixPermissions(GetPathFromJSON(daemonJSON, "exec-root"));

                // Copy certificates from app data to program data
                var userCertsDirectory = request.UserCertsDirectory;
                // An empty directory skips both checks, and Copy is still called with the empty
                // source. A non-empty one must resolve under the profile, and it is path-checked
                // only if it exists.
                if (!string.IsNullOrEmpty(userCertsDirectory))
                {
                    if (!IsInsideFolder(userCertsDirectory, profilePath))
                    {
                        throw new UnauthorizedAccessException("User certificates directory must be inside the user profile");
                    }
                    if (Directory.Exists(userCertsDirectory))
                    {
                        PermissionUtils.CheckPath(userCertsDirectory, false);
                    }
                }
                // WriteCert performs each copy, creating target folders and overwriting existing
                // files.
                _certd.Copy(userCertsDirectory, Paths.WindowsDaemonCertsFolder, "", WriteCert);

                // A leftover daemon is killed before any new process starts.
                _containerEngineHelper.ForceKillLingeringDaemon(Paths.CommonApplicationData);

                // containerd starts before buildkitd; Stop shuts down the daemon first and then
                // these two in reverse order.
                if (request.EnableBuildkit)
                {
                    _windowsContainerd.Start();
                    _windowsBuildkitd.Start();
                }
                // Run Windows daemon
                _windowsDockerDaemon.Start(daemonJSON, port, request.OverrideProxyExclude, profilePath);

                return Ok();
            }
            catch (Exception e)
            {
                // Any failure in these steps is logged and returned as a 500 carrying the
                // exception; steps already done are not rolled back.
                _logger.Error($"Failed to start Windows containers: {e}");
                return InternalServerError(e);
            }
        }

        private string GetPathFromJSON(string daemonJSON, string key)
        {
            // We want to parse the JSON to read the data-root and exec-root
            try
            {
                // Any parse failure, including null, empty or non-object input, is caught below
                // and yields null.
                var options = JsonConvert.DeserializeObject<JObject>(daemonJSON);

                // Lookup is by exact key; for an object whose data-root value is D:\docker, asking
                // for data-root returns the text D:\docker.
                if (options.TryGetValue(key, out JToken pathJToken))
                {
                    string path = pathJToken.ToString();
                    _logger.Info($"{key} key found in options, applying permissions rules on {path}");
                    return path;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to parse JSON: {ex}");
            }

            return null;
        }

        private void FixPermissions(string path)
        {
            // Null or empty paths are ignored, so callers can pass GetPathFromJSON results
            // directly.
            if (string.IsNullOrEmpty(path)) 
                return;
            // The path check runs before SetAdministratorLocalSystemOnly is applied, and the
            // panic.log handling follows the ACL change.
            PermissionUtils.CheckPath(path, true);
            PermissionUtils.SetAdministratorLocalSystemOnly(_logger, path);
            // Not entirely sure how the panic.log file could end as readonly, but observed in several occasions that it is. Instead of attempting to fix the issue, we're going to try to clean up the remaining read-only flags from panic.log.
            var panicLog = Path.Combine(path, "panic.log");
            if (!File.Exists(panicLog))
            {
                // A missing panic.log is created empty so the attribute step has a file to act on.
                File.WriteAllText(panicLog, "");
            }
            RemoveReadOnlyAttribute(panicLog);
        }

        private void RemoveReadOnlyAttribute(string path)
        {
            try
            {
                var attrs = File.GetAttributes(path);
                // The XOR runs only when the bit is set, so it clears ReadOnly and keeps every
                // other attribute; errors are logged, never thrown.
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attrs = attrs ^ FileAttributes.ReadOnly;
                    File.SetAttributes(path, attrs);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Removing ReadOnly attribute on {path}: {e}");
            }
        }

        /// <summary>
        /// Stop the Windows Containers Daemon
        /// </summary>
        [Route("stop"), HttpPost]
        public IHttpActionResult Stop()
        {
            if (IsWindowsContainersRestricted())
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            _windowsDockerDaemon.Stop();
            _windowsBuildkitd.Stop();
            _windowsContainerd.Stop();
            return Ok();
        }

        /// <summary>
        /// Destroy the Windows daemon data
        /// </summary>
        [Route("destroy"), HttpPost]
        public IHttpActionResult Destroy([FromBody] Settings settings)
        {
            if (IsWindowsContainersRestricted())
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // ACLs are reset first so the default data root can be deleted; the buildkitd folder
            // is removed recursively only if it exists.
            FixPermissions(Paths.DefaultWindowsDaemonDataRoot);
            WinHCSUtils.DeleteWindowsDaemonDataRoot(Paths.DefaultWindowsDaemonDataRoot);
            WinHCSUtils.DeleteContainerdFolder(Paths.DefaultContainerdFolder);
            if (Directory.Exists(Paths.DefaultBuildkitdFolder))
            {
                Directory.Delete(Paths.DefaultBuildkitdFolder, true);
            }

            return Ok();
        }

        /// <summary>
        /// Validates if the Windows Container Daemon is running 
        /// </summary>
        [Route("is-running"), HttpGet]
        public IHttpActionResult IsRunning()
        {
            if (IsWindowsContainersRestricted())
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The body is the daemon's IsRunning flag as a JSON boolean.
            return Ok(_windowsDockerDaemon.IsRunning);
        }

        private bool IsWindowsContainersRestricted()
        {
            try
            {
                // A missing install settings file means no restriction.
                if (!File.Exists(Paths.InstallSettingsJson))
                {
                    return false;
                }

                var content = File.ReadAllText(Paths.InstallSettingsJson);
                var installSettings = JsonConvert.DeserializeObject<Dictionary<string, object>>(content);
                // Convert.ToBoolean accepts a JSON boolean or text such as true; an unconvertible
                // value throws and lands in the catch, which blocks access.
                if (installSettings.TryGetValue("noWindowsContainers", out var result))
                {
                    return Convert.ToBoolean(result);
                }

                return false;
            }
            catch (Exception)
            {
                // Assume the worst if the install settings cannot be read
                return true;
            }
        }

        private static bool IsInsideFolder(string path, string baseFolder)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var fullBase = Path.GetFullPath(baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private void WriteCert(string destination, string source)
        {
            // Arguments arrive destination first; the target folder is created before the
            // overwriting copy.
            Directory.CreateDirectory(new FileInfo(destination).DirectoryName);
            File.Copy(source, destination, true);
        }
    }
}
