// Stand-in for Hyper-V, its guest-service registration and its CIM classes, a host that does not
// exist here: one VM kept in memory, whose disk is a small file that begins with the VHDX signature.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.BackendAPI;
using SimCim.Root.Virtualization.V2;

namespace SimCim.Root.Virtualization.V2
{
    /// <summary>
    /// The Hyper-V CIM class of this name carries properties such as the disk's path, format and
    /// maximum size; this stub has none.
    /// </summary>
    public class Msvm_VirtualHardDiskSettingData
    {
    }
}

namespace Docker.Core.HyperV
{
    public class HyperV : IHyperV
    {
        private const string VhdxSignature = "vhdxfile";
        private readonly IDiskPathHelper _diskPathHelper;

        public HyperV(IDiskPathHelper diskPathHelper)
        {
            _diskPathHelper = diskPathHelper;
        }

        public VM VirtualMachine { get; private set; }

        public class VM
        {
            public Guid Id { get; } = Guid.NewGuid();
            public int Cpus { get; set; }
            public int MemoryMiB { get; set; }
            public long DiskSizeMiB { get; set; }
            public bool Running { get; set; }
        }

        public Task CreateOrConfigureAsync(string dataFolder, int cpus, int memoryMiB, long diskSizeMiB)
        {
            VirtualMachine = VirtualMachine ?? new VM();
            VirtualMachine.Cpus = cpus;
            VirtualMachine.MemoryMiB = memoryMiB;
            VirtualMachine.DiskSizeMiB = diskSizeMiB;
            Directory.CreateDirectory(dataFolder);
            using (var disk = new BinaryWriter(File.Create(_diskPathHelper.GetDiskPath(dataFolder))))
            {
                disk.Write(Encoding.ASCII.GetBytes(VhdxSignature));
                disk.Write(diskSizeMiB * 1024 * 1024);
            }
            return Task.CompletedTask;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            ExistingVM().Running = true;
            return Task.CompletedTask;
        }

        public string GetVMID()
        {
            return ExistingVM().Id.ToString();
        }

        public Task StopAsync()
        {
            ExistingVM().Running = false;
            return Task.CompletedTask;
        }

        public CheckVirtualizationResult CheckHyperVState()
        {
            var flags = File.ReadLines("/proc/cpuinfo").Where(line => line.StartsWith("flags")).SelectMany(line => line.Split(' '));
            return flags.Any(flag => flag == "vmx" || flag == "svm")
                ? new CheckVirtualizationResult { Enabled = true }
                : new CheckVirtualizationResult { Enabled = false, Reason = "The processor has no virtualization extensions enabled" };
        }

        public Task DestroyAsync(bool keepDisk, string dataFolder)
        {
            VirtualMachine = null;
            if (!keepDisk)
            {
                File.Delete(_diskPathHelper.GetDiskPath(dataFolder));
            }
            return Task.CompletedTask;
        }

        public static bool IsVhdx(string path)
        {
            var signature = new byte[VhdxSignature.Length];
            using (var disk = File.OpenRead(path))
            {
                return disk.Read(signature, 0, signature.Length) == signature.Length && Encoding.ASCII.GetString(signature) == VhdxSignature;
            }
        }

        private VM ExistingVM()
        {
            return VirtualMachine ?? throw new VMInvalidStateMustRecreateException("The VM does not exist");
        }
    }

    public class HyperVGuids : IHyperVGuids
    {
        public bool Installed { get; private set; }

        public void Install()
        {
            Installed = true;
        }

        public void Remove()
        {
            Installed = false;
        }
    }

    public class HyperVInfrastructure : IHyperVInfrastructure
    {
        public Task CompactVHDAsync(CompactVHDMode mode)
        {
            return Task.CompletedTask;
        }

        public Msvm_VirtualHardDiskSettingData GetVhdSettingData(string path)
        {
            // This stub judges a file only by its first eight bytes, so the small file that
            // CreateOrConfigureAsync writes passes, whereas Hyper-V itself reads the disk's
            // headers and metadata.
            return HyperV.IsVhdx(path) ? new Msvm_VirtualHardDiskSettingData() : throw new InvalidDataException($"{path} is no VHDX");
        }
    }
}
