/*
 * Drives the hyperv endpoints of the in-memory service and inspects the HyperV and HyperVGuids
 * stubs that the test's own injector hands out. Every test gets a fresh injector, with no VM yet,
 * and its own temp data folder, which Dispose deletes with its contents. Tests post create first
 * wherever they need a VM, because the stub's ExistingVM throws when none has been made.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Docker.Core.HyperV;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Docker.Service.Tests
{
    public class HyperVTests : IDisposable
    {
        private readonly ServiceApi _api = new ServiceApi();
        private readonly string _dataFolder = ServiceApi.CreateTempFolder();
        private readonly HyperV _hyperV;

        public HyperVTests()
        {
            // The cast relies on the injector resolving IHyperV to the stub HyperV, whose
            // VirtualMachine the tests read.
            _hyperV = (HyperV)_api.Injector.Get<IHyperV>();
        }

        public void Dispose()
        {
            Directory.Delete(_dataFolder, true);
        }

        private HttpStatusCode Create(string dataFolder, int cpus, int memoryMiB, long diskSizeMiB)
        {
            return _api.Post("hyperv/create", new { dataFolder, cpus, memoryMiB, diskSizeMiB }).StatusCode;
        }

        [Fact]
        public void CreateMakesThenReconfiguresTheVMAndItsDisk()
        {
            var disk = new DiskPathHelper().GetDiskPath(_dataFolder);
            Assert.Equal(HttpStatusCode.NoContent, Create(_dataFolder, 2, 2048, 65536));
            var vm = _hyperV.VirtualMachine;
            Assert.Equal((2, 2048, 65536L), (vm.Cpus, vm.MemoryMiB, vm.DiskSizeMiB));
            // The stub writes the 8-byte signature followed by the size in bytes as a long: 65536
            // MiB gives 65536 × 1024 × 1024 = 68,719,476,736.
            Assert.Equal("vhdxfile", Encoding.ASCII.GetString(File.ReadAllBytes(disk).Take(8).ToArray()));

            Assert.Equal(HttpStatusCode.NoContent, Create(_dataFolder, 4, 4096, 65536));
            // The same VM object survives a second create, since CreateOrConfigureAsync keeps an
            // existing VM and only overwrites its settings.
            Assert.Same(vm, _hyperV.VirtualMachine);
            Assert.Equal((4, 4096), (vm.Cpus, vm.MemoryMiB));
        }

        [Fact]
        public void CreateRefusesADataFolderReachedThroughALink()
        {
            var link = Path.Combine(_dataFolder, "link");
            var target = Directory.CreateDirectory(Path.Combine(_dataFolder, "target")).FullName;
            new Docker.Core.Cmd().Run("ln", $"-s {target} {link}");

            var response = _api.Post("hyperv/create", new { dataFolder = link, cpus = 2, memoryMiB = 2048, diskSizeMiB = 65536 });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("UnauthorizedAccessException", response.Content.ReadAsStringAsync().Result);
            Assert.Empty(Directory.GetFiles(target));
            // The stub sets VirtualMachine before it touches the disk, so a null VM shows the link
            // was refused before the stub's create was reached.
            Assert.Null(_hyperV.VirtualMachine);
        }

        [Fact]
        public void StartInstallsTheGuidsAndRunsTheVM()
        {
            Assert.Equal(HttpStatusCode.InternalServerError, _api.Post("hyperv/start").StatusCode);
            Create(_dataFolder, 2, 2048, 65536);

            var response = _api.Post("hyperv/start");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The answer is a bare JSON string holding the VM's Guid as GetVMID formats it, and
            // the earlier 500 came from ExistingVM throwing with no VM.
            Assert.Equal(_hyperV.VirtualMachine.Id.ToString(), JToken.Parse(response.Content.ReadAsStringAsync().Result).Value<string>());
            Assert.True(_hyperV.VirtualMachine.Running);
            Assert.True(((HyperVGuids)_api.Injector.Get<IHyperVGuids>()).Installed);
        }

        [Fact]
        public void StopTurnsTheVMOffAndPassesWithoutVM()
        {
            // With no VM this still answers 204, although the stub's StopAsync would throw, so no
            // error from a missing VM reaches the caller.
            Assert.Equal(HttpStatusCode.NoContent, _api.Post("hyperv/stop").StatusCode);
            Create(_dataFolder, 2, 2048, 65536);
            _api.Post("hyperv/start");

            Assert.Equal(HttpStatusCode.NoContent, _api.Post("hyperv/stop").StatusCode);
            Assert.False(_hyperV.VirtualMachine.Running);
        }

        [Fact]
        public void CheckVirtualizationReadsTheProcessorFlags()
        {
            var response = _api.Get("hyperv/check-virtualization");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Computes the expected answer apart from the stub, splitting the whole file on
            // spaces, tabs and newlines rather than splitting only the flags lines on spaces.
            var hasExtensions = File.ReadAllText("/proc/cpuinfo").Split(' ', '\t', '\n').Any(flag => flag == "vmx" || flag == "svm");
            Assert.Equal(hasExtensions, JObject.Parse(response.Content.ReadAsStringAsync().Result)["enabled"].Value<bool>());
        }

        [Fact]
        public void DestroyKeepingTheDiskRemovesTheVMAndTheGuids()
        {
            Create(_dataFolder, 2, 2048, 65536);
            _api.Post("hyperv/start");

            Assert.Equal(HttpStatusCode.NoContent, _api.Post("hyperv/destroy", new { keepDisk = true, dataFolder = _dataFolder }).StatusCode);
            Assert.Null(_hyperV.VirtualMachine);
            Assert.True(File.Exists(new DiskPathHelper().GetDiskPath(_dataFolder)));
            Assert.False(((HyperVGuids)_api.Injector.Get<IHyperVGuids>()).Installed);
        }

        [Fact]
        public void MoveDataFolderRefusesAFolderWithoutDiskOrARelativePath()
        {
            var newDir = Directory.CreateDirectory(Path.Combine(_dataFolder, "new")).FullName;
            // newDir lies inside the data folder, which holds no disk file yet, so the move is
            // refused as source not found.
            var response = _api.Post("hyperv/move-data-folder", new { oldDir = _dataFolder, newDir });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Source vhdx not found", response.Content.ReadAsStringAsync().Result);

            response = _api.Post("hyperv/move-data-folder", new { oldDir = "relative", newDir });
            // Only the body is checked for this relative source; its status code is not asserted.
            Assert.Contains("UnauthorizedAccessException", response.Content.ReadAsStringAsync().Result);
        }
    }
}
