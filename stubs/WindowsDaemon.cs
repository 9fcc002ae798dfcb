// Stand-in for the Windows container engine, containerd and buildkitd programs, hosts that do not
// exist here: each keeps whether it runs; the engine's keeps its port and writes the daemon JSON to
// its config.
using System.IO;

namespace Docker.Core.WindowsDaemon
{
    public class EngineProgram
    {
        public bool IsRunning { get; private set; }

        public void Start()
        {
            IsRunning = true;
        }

        public void Stop()
        {
            IsRunning = false;
        }
    }

    public class WindowsDockerDaemon : EngineProgram, IWindowsDockerDaemon
    {
        public int Port { get; private set; }

        public void Start(string daemonJSON, int port, string overrideProxyExclude, string profilePath)
        {
            Port = port;
            var config = Directory.CreateDirectory(Path.Combine(Paths.DefaultWindowsDaemonDataRoot, "config"));
            File.WriteAllText(Path.Combine(config.FullName, "daemon.json"), daemonJSON);
            Start();
        }
    }

    public class WindowsContainerd : EngineProgram, IWindowsContainerd
    {
    }

    public class WindowsBuildkitd : EngineProgram, IWindowsBuildkitd
    {
    }
}
