using System;
using System.IO;

namespace Docker.Core
{
    public static class Paths
    {
        public static string CommonApplicationData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>The Windows container engine's default data-root.</summary>
        public static string DefaultWindowsDaemonDataRoot => Path.Combine(CommonApplicationData, "docker");

        public static string WindowsDaemonCertsFolder => Path.Combine(DefaultWindowsDaemonDataRoot, "certs.d");

        public static string DefaultContainerdFolder => Path.Combine(CommonApplicationData, "containerd");

        public static string DefaultBuildkitdFolder => Path.Combine(CommonApplicationData, "buildkitd");

        /// <summary>In the service's own folder, not in the engine's data-root that destroy deletes.</summary>
        public static string InstallSettingsJson => Path.Combine(CommonApplicationData, "com.docker.service", "install-settings.json");

        public static string DockerAdminExe => Path.Combine(Path.GetDirectoryName(typeof(Paths).Assembly.Location), "DockerAdmin.exe");
    }
}
