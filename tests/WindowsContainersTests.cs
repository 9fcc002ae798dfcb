/*
 * Exercises the windowscontainers endpoints against the engine stubs, reading back the daemon.json
 * they write under Paths.DefaultWindowsDaemonDataRoot and their running flags and port. The
 * fixture builds a certificate folder inside the current user's profile, since one outside it is
 * refused. Dispose undoes what tests may leave: temp and certificate folders, the admin settings
 * file, an AppData folder a test created, install settings, and last the engines and their folders
 * via the destroy endpoint.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using Docker.Core;
using Docker.Core.WindowsDaemon;
using Docker.Service.HttpAPI;
using Xunit;

namespace Docker.Service.Tests
{
    public class WindowsContainersTests : IDisposable
    {
        private readonly ServiceApi _api = new ServiceApi();
        private readonly string _temp = ServiceApi.CreateTempFolder();
        private readonly string _profile = UserProfile.GetProfilePath(WindowsIdentity.GetCurrent());
        private readonly string _certs;
        private readonly string _appData;
        private readonly bool _appDataExisted;

        public WindowsContainersTests()
        {
            // A random name inside the profile lets the folder be deleted whole in Dispose without
            // touching other profile content.
            _certs = Directory.CreateDirectory(Path.Combine(_profile, Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(_certs, "ca.pem"), "certificate");
            _appData = Path.Combine(_profile, "AppData");
            // Whether AppData existed before is recorded so Dispose removes it only when a test
            // created it.
            _appDataExisted = Directory.Exists(_appData);
        }

        public void Dispose()
        {
            Directory.Delete(_temp, true);
            Directory.Delete(_certs, true);
            File.Delete(Path.Combine(_appData, "Roaming", "Docker", "admin-settings.json"));
            if (!_appDataExisted && Directory.Exists(_appData))
            {
                Directory.Delete(_appData, true);
            }
            if (File.Exists(Paths.InstallSettingsJson))
            {
                Directory.Delete(Path.GetDirectoryName(Paths.InstallSettingsJson), true);
            }
            // Destroy stops the engines and removes their default folders, which are fixed paths
            // shared by every test.
            _api.Post("windowscontainers/destroy");
        }

        private HttpStatusCode Start(string daemonJSON, string userCertsDirectory)
        {
            var request = new { daemonJSON, overrideWindowsDockerdPort = 2375, userCertsDirectory, enableBuildkit = true, overrideProxyExclude = "" };
            return _api.Post("windowscontainers/start", request).StatusCode;
        }

        private T Get<T>()
        {
            return (T)_api.Injector.Get(typeof(T).GetInterface("I" + typeof(T).Name));
        }

        private static string DaemonConfig => File.ReadAllText(Path.Combine(Paths.DefaultWindowsDaemonDataRoot, "config", "daemon.json"));

        [Fact]
        public void StartRunsTheEnginesThenStopAndDestroyEndThem()
        {
            var dataRoot = Path.Combine(_temp, "data-root");
            Directory.CreateDirectory(Paths.DefaultWindowsDaemonDataRoot);
            var lingering = Process.Start("sleep", "60");
            // The pid file names a live sleep process, and the WaitForExit below passes only if
            // start ends that process within 5 s.
            File.WriteAllText(Path.Combine(Paths.DefaultWindowsDaemonDataRoot, "docker.pid"), lingering.Id.ToString());
            var daemonJSON = $"{{\"data-root\": \"{dataRoot}\"}}";

            Assert.Equal(HttpStatusCode.OK, Start(daemonJSON, _certs));
            Assert.Equal(daemonJSON, DaemonConfig);
            // GetAttributes throws if panic.log is missing, so this also checks that start created
            // it in the fresh data root named by daemon.json.
            Assert.False(File.GetAttributes(Path.Combine(dataRoot, "panic.log")).HasFlag(FileAttributes.ReadOnly));
            Assert.Equal("certificate", File.ReadAllText(Path.Combine(Paths.WindowsDaemonCertsFolder, "ca.pem")));
            Assert.True(Get<WindowsContainerd>().IsRunning && Get<WindowsBuildkitd>().IsRunning);
            Assert.Equal(2375, Get<WindowsDockerDaemon>().Port);
            Assert.True(lingering.WaitForExit(5000));
            // is-running answers the bare JSON literal true here and false after stop.
            Assert.Equal("true", _api.Get("windowscontainers/is-running").Content.ReadAsStringAsync().Result);

            Assert.Equal(HttpStatusCode.OK, _api.Post("windowscontainers/stop").StatusCode);
            Assert.Equal("false", _api.Get("windowscontainers/is-running").Content.ReadAsStringAsync().Result);

            // These folders are made so destroy has containerd and buildkitd data to remove as
            // well as the daemon's.
            Directory.CreateDirectory(Paths.DefaultContainerdFolder);
            Directory.CreateDirectory(Paths.DefaultBuildkitdFolder);
            Assert.Equal(HttpStatusCode.OK, _api.Post("windowscontainers/destroy", new { }).StatusCode);
            Assert.False(Directory.Exists(Paths.DefaultWindowsDaemonDataRoot) || Directory.Exists(Paths.DefaultContainerdFolder) || Directory.Exists(Paths.DefaultBuildkitdFolder));
        }

        [Fact]
        public void StartTakesLockedAdminSettings()
        {
            var adminSettings = Directory.CreateDirectory(Path.Combine(_appData, "Roaming", "Docker")).FullName;
            // Both settings are locked: the daemon options hold a JSON string that replaces the
            // request's {}, and the proxy port 2376 replaces the 2375 the Start helper sends.
            File.WriteAllText(Path.Combine(adminSettings, "admin-settings.json"),
                "{\"windowsContainers\": {\"dockerDaemonOptions\": {\"locked\": true, \"value\": \"{\\\"debug\\\": true}\"}}, \"proxy\": {\"locked\": true, \"windowsDockerdPort\": 2376}}");

            Assert.Equal(HttpStatusCode.OK, Start("{}", null));
            Assert.Equal("{\"debug\": true}", DaemonConfig);
            Assert.Equal(2376, Get<WindowsDockerDaemon>().Port);
        }

        [Fact]
        public void StartRefusesCertificatesOutsideTheProfile()
        {
            Directory.CreateDirectory(Path.Combine(_temp, "certs"));
            // The temp folder lies outside the profile, so start answers 500 and no engine is left
            // running.
            Assert.Equal(HttpStatusCode.InternalServerError, Start("{}", Path.Combine(_temp, "certs")));
            Assert.False(Get<WindowsDockerDaemon>().IsRunning || Get<WindowsContainerd>().IsRunning);
        }

        [Fact]
        public void InstallSettingsWithoutWindowsContainersOrUnreadableForbidEveryAction()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.InstallSettingsJson));
            // A file that disables Windows containers and a file that is not JSON at all are
            // treated alike: each action answers 403.
            foreach (var installSettings in new[] { "{\"noWindowsContainers\": true}", "not JSON" })
            {
                File.WriteAllText(Paths.InstallSettingsJson, installSettings);
                Assert.Equal(HttpStatusCode.Forbidden, Start("{}", null));
                Assert.Equal(HttpStatusCode.Forbidden, _api.Post("windowscontainers/stop").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, _api.Post("windowscontainers/destroy").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, _api.Get("windowscontainers/is-running").StatusCode);
            }
        }
    }
}
