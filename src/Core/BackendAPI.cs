using System.Reflection;
using Docker.Core.Di;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Docker.Core.BackendAPI
{
    [ImplementedBy(typeof(ServiceVersion))]
    public interface IVersion
    {
        string Version { get; }
    }

    /// <summary>
    /// The service's version: its assembly's informational version.
    /// </summary>
    public class ServiceVersion : IVersion
    {
        public string Version => typeof(ServiceVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
    }

    public class VersionModel
    {
        public string Version { get; set; }

        public static VersionModel FromVersion(IVersion version)
        {
            return new VersionModel { Version = version.Version };
        }
    }

    public class CreateVMRequest
    {
        public string DataFolder { get; set; }
        public int Cpus { get; set; }
        public int MemoryMiB { get; set; }
        public long DiskSizeMiB { get; set; }
    }

    public class DestroyVMRequest
    {
        public bool KeepDisk { get; set; }
        public string DataFolder { get; set; }
    }

    public class MoveDataFolderRequest
    {
        public string OldDir { get; set; }
        public string NewDir { get; set; }
    }

    public class WindowsContainerStartRequest
    {
        public string DaemonJSON { get; set; }
        public int OverrideWindowsDockerdPort { get; set; }
        public string UserCertsDirectory { get; set; }
        public bool EnableBuildkit { get; set; }
        public string OverrideProxyExclude { get; set; }
    }

    /// <summary>
    /// The body of the Windows containers destroy request; nothing of it is read.
    /// </summary>
    public class Settings
    {
    }

    public class CheckVirtualizationResult
    {
        public bool Enabled { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// The Windows optional features that Windows containers need.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WindowsFeature
    {
        Containers,
        HyperV
    }

    public class FeatureCheckResult
    {
        public WindowsFeature[] Enabled { get; set; }
        public WindowsFeature[] Missing { get; set; }
    }
}
