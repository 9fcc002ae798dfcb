using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.BackendAPI;
using Docker.Core.Di;
using SimCim.Root.Virtualization.V2;

namespace Docker.Core.HyperV
{
    [ImplementedBy(typeof(HyperV))]
    public interface IHyperV
    {
        Task CreateOrConfigureAsync(string dataFolder, int cpus, int memoryMiB, long diskSizeMiB);
        Task StartAsync(CancellationToken cancellationToken);
        string GetVMID();
        Task StopAsync();
        CheckVirtualizationResult CheckHyperVState();
        Task DestroyAsync(bool keepDisk, string dataFolder);
    }

    [ImplementedBy(typeof(HyperVGuids))]
    public interface IHyperVGuids
    {
        void Install();
        void Remove();
    }

    [ImplementedBy(typeof(HyperVInfrastructure))]
    public interface IHyperVInfrastructure
    {
        Task CompactVHDAsync(CompactVHDMode mode);

        /// <summary>Throws when the file is no VHDX.</summary>
        Msvm_VirtualHardDiskSettingData GetVhdSettingData(string path);
    }

    public enum CompactVHDMode
    {
        BeforeStart
    }

    /// <summary>
    /// The VM is missing or in a state it cannot leave; it must be created again.
    /// </summary>
    public class VMInvalidStateMustRecreateException : Exception
    {
        public VMInvalidStateMustRecreateException(string message) : base(message)
        {
        }
    }

    [ImplementedBy(typeof(DiskPathHelper))]
    public interface IDiskPathHelper
    {
        string GetDiskPath(string dataFolder);
    }

    public class DiskPathHelper : IDiskPathHelper
    {
        public const string VhdxName = "docker.vhdx";

        public string GetDiskPath(string dataFolder)
        {
            return Path.Combine(dataFolder, VhdxName);
        }
    }
}
