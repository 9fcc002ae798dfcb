using System;
using System.Diagnostics;
using System.IO;
using Docker.Core.Di;
using Docker.Core.Logging;

namespace Docker.Core.WindowsDaemon
{
    [ImplementedBy(typeof(WindowsDockerDaemon))]
    public interface IWindowsDockerDaemon
    {
        bool IsRunning { get; }
        void Start(string daemonJSON, int port, string overrideProxyExclude, string profilePath);
        void Stop();
    }

    [ImplementedBy(typeof(WindowsContainerd))]
    public interface IWindowsContainerd
    {
        void Start();
        void Stop();
    }

    [ImplementedBy(typeof(WindowsBuildkitd))]
    public interface IWindowsBuildkitd
    {
        void Start();
        void Stop();
    }

    [ImplementedBy(typeof(Certd))]
    public interface ICertd
    {
        void Copy(string source, string destination, string subfolder, Action<string, string> write);
    }

    /// <summary>
    /// Hands each certificate file under source to write, with its path under destination\subfolder.
    /// </summary>
    public class Certd : ICertd
    {
        public void Copy(string source, string destination, string subfolder, Action<string, string> write)
        {
            if (string.IsNullOrEmpty(source) || !Directory.Exists(source))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var relativePath = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                write(Path.Combine(destination, subfolder, relativePath), file);
            }
        }
    }

    [ImplementedBy(typeof(ContainerEngineHelper))]
    public interface IContainerEngineHelper
    {
        void ForceKillLingeringDaemon(string commonAppData);
    }

    public class ContainerEngineHelper : IContainerEngineHelper
    {
        private readonly Logger _logger = new Logger(typeof(ContainerEngineHelper));

        /// <summary>
        /// Kills the engine that the pid file of an earlier run names, if it still runs.
        /// </summary>
        public void ForceKillLingeringDaemon(string commonAppData)
        {
            var pidFile = Path.Combine(commonAppData, "docker", "docker.pid");
            if (!File.Exists(pidFile))
            {
                return;
            }

            try
            {
                var process = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim()));
                _logger.Info($"Killing the lingering daemon {process.Id}");
                process.Kill();
                process.WaitForExit();
            }
            catch (ArgumentException)
            {
                // The process no longer runs.
            }
            File.Delete(pidFile);
        }
    }

    public static class WinHCSUtils
    {
        public static void DeleteWindowsDaemonDataRoot(string path)
        {
            DeleteFolder(path);
        }

        public static void DeleteContainerdFolder(string path)
        {
            DeleteFolder(path);
        }

        private static void DeleteFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(path, true);
        }
    }
}
