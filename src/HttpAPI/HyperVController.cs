/*
 * Serves the hyperv routes that create, start, stop, inspect and destroy the Hyper-V VM and move
 * its data folder, handing VM work to the injected IHyperV and IHyperVInfrastructure. Before a
 * disk is touched, handlers resolve the VHDX location through the disk path helper and run path
 * and ACL checks. The Check helpers throw plain exceptions that abort the request. Starting
 * installs the Hyper-V GUIDs and destroying removes them, so the two calls bracket the VM's life.
 * Stop tolerates a VM that is already gone or a host without Hyper-V.
 */
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.HyperV;
using Docker.Core.Logging;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using SimCim.Root.Virtualization.V2;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;

namespace Docker.Service.HttpAPI;

[RoutePrefix("hyperv")]
public class HyperVController : ApiController
{
    private readonly ILogger _logger = new Logger(typeof(HyperVController));
    private readonly IDiskPathHelper _diskPathHelper;
    private readonly IHyperV _hyperV;
    private readonly IHyperVGuids _hyperVGuids;
    private readonly IHyperVInfrastructure _hyperVInfrastructure;

    public HyperVController(IHyperV hyperV, IHyperVGuids hyperVGuids, IHyperVInfrastructure hyperVInfrastructure, IDiskPathHelper diskPathHelper)
    {
        _hyperV = hyperV;
        _hyperVGuids = hyperVGuids;
        _hyperVInfrastructure = hyperVInfrastructure;
        _diskPathHelper = diskPathHelper;
    }

    [Route("create"), HttpPost]
    public async Task CreateVMAsync([FromBody] CreateVMRequest request)
    {
        // The path check runs on the disk file derived from the requested data folder, before the
        // VM is created or reconfigured.
        var vhdxPath = _diskPathHelper.GetDiskPath(request.DataFolder);
        PermissionUtils.CheckPath(vhdxPath, false);
        await _hyperV.CreateOrConfigureAsync(request.DataFolder, request.Cpus, request.MemoryMiB, request.DiskSizeMiB);
    }

    [Route("start"), HttpPost]
    public async Task<string> StartAsync()
    {
        // GUIDs are installed before the VM starts; DestroyAsync removes them again.
        _hyperVGuids.Install();
        // The start is cancelled if the caller drops the request.
        await _hyperV.StartAsync(Request.GetOwinContext().Request.CallCancelled);
        return _hyperV.GetVMID();
    }

    [Route("stop"), HttpPost]
    public async Task StopAsync()
    {
        try
        {
            await _hyperV.StopAsync();
            // We are compacting the VHD at stop because if it is in the start step, Hyper-V will lock the VHD and break everything.
            await _hyperVInfrastructure.CompactVHDAsync(CompactVHDMode.BeforeStart);
        }
        catch (VMInvalidStateMustRecreateException)
        {
            // Don't break coordinator's execution if the VM was just stopped or removed already.
        }
        catch (InvalidOperationException)
        {
            // Don't break coordinator's execution if the VM was just stopped or removed already.
        }
        catch (CimException cimException)
        {
            // Only InvalidNamespace is swallowed; any other CIM failure propagates to the caller.
            if (cimException.NativeErrorCode == NativeErrorCode.InvalidNamespace)
            {
                // Ignore this error.  As we are trying to compact a VHD, but we don't have Hyper-V installed.
            }
            else
            {
                throw;
            }
        }
    }

    [Route("check-virtualization"), HttpGet]
    public CheckVirtualizationResult CheckVirtualizationEnabled()
    {
        return _hyperV.CheckHyperVState();
    }

    [Route("bootloader"), HttpGet]
    public string GetBootloader()
    {
        // Collect Bootloader Info 
        var bcdeditProcess = new Process();
        // Runs bcdedit on the current boot entry with output redirected and no window, so its text
        // can be captured.
        bcdeditProcess.StartInfo = new ProcessStartInfo { FileName = @"C:\Windows\System32\bcdedit.exe", Arguments = "/enum {current}", UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        bcdeditProcess.Start();

        // Parse Output
        var processResult = "";
        // Reads until the process closes stdout, joining lines with \n; the text is logged and
        // returned as-is, without parsing.
        while (!bcdeditProcess.StandardOutput.EndOfStream)
        {
            var line = bcdeditProcess.StandardOutput.ReadLine();
            processResult += line + "\n";
        }
        bcdeditProcess.Dispose();
        _logger.Info("bootloader: " + processResult);
        return processResult;
    }

    [Route("destroy"), HttpPost]
    public async Task DestroyAsync([FromBody] DestroyVMRequest request)
    {
        // Unless the disk is kept, an existing disk file must pass the ACL, path and Hyper-V
        // readability checks; any failing check throws before the destroy call runs.
        if (!request.KeepDisk)
        {
            // If WSL or Hyper-V disk is accessible, remove them
            var oldDisk = _diskPathHelper.GetDiskPath(request.DataFolder);

            if (File.Exists(oldDisk))
            {
                CheckVHDACLs(oldDisk);
                PermissionUtils.CheckPath(oldDisk, false);
                CheckVHDDisk(oldDisk);
            }
        }

        // GUIDs are removed only after the VM destroy call succeeds.
        await _hyperV.DestroyAsync(request.KeepDisk, request.DataFolder);
        _hyperVGuids.Remove();
    }

    [Route("move-data-folder"), HttpPost]
    public void MoveDataFolder([FromBody] MoveDataFolderRequest request)
    {
        // Throws if file does not exist
        PermissionUtils.CheckPath(request.OldDir, false);
        PermissionUtils.CheckPath(request.NewDir, false);

        // Only the single VHDX named by DiskPathHelper.VhdxName is moved; other files in the old
        // folder stay where they are.
        var oldDisk = Path.Combine(request.OldDir, DiskPathHelper.VhdxName);

        if (!File.Exists(oldDisk))
        {
            throw new Exception("Source vhdx not found");
        }

        // Both directories must share an owner, and the source disk must pass the ACL and
        // readability checks, before anything is deleted or moved.
        CheckDirectoryOwners(request.OldDir, request.NewDir);
        CheckVHDACLs(oldDisk);
        CheckVHDDisk(oldDisk);

        var newDisk = Path.Combine(request.NewDir, DiskPathHelper.VhdxName);
        // If the data-folder is set to the same folder we are using at the moment, we just skip the reset by removing the disk.
        // The cleaning of the folder has already been done before.
        if (File.Exists(newDisk))
        {
            // An existing destination disk is read through Hyper-V first, so an unreadable file
            // there aborts the move instead of being deleted.
            CheckVHDDisk(newDisk);
            File.Delete(newDisk);
        }

        // This should throw if it fails
        File.Move(oldDisk, newDisk);
    }

    private void CheckVHDDisk(string diskPath)
    {
        try
        {
            // Any failure reading the VHD settings, whatever its cause, is reported as the same
            // not-found exception, and the original error is dropped.
            _hyperVInfrastructure.GetVhdSettingData(diskPath);
        }
        catch
        {
            throw new Exception("Source vhdx not found");
        }
    }

    public void CheckVHDACLs(string path)
    {
        FileInfo fileInfo = new FileInfo(path);
        FileSecurity fileSecurity = fileInfo.GetAccessControl();
        IdentityReference group = fileSecurity.GetGroup(typeof(SecurityIdentifier));
        IdentityReference owner = fileSecurity.GetOwner(typeof(SecurityIdentifier));

        // Passes only when inherited rules are blocked, the owner is BUILTIN\Administrators and
        // the primary group is LocalSystem; for example, a file owned by a user account throws.
        if (fileSecurity.AreAccessRulesProtected && owner != null &&
            owner == new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) &&
            group != null && group == new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null))
        {
            return;
        }
        else
        {
            throw new Exception("Source vhdx access rules invalid");
        }
    }

    public void CheckDirectoryOwners(string src, string dest)
    {
        DirectorySecurity srcSecurity = new DirectoryInfo(src).GetAccessControl();
        DirectorySecurity destSecurity = new DirectoryInfo(dest).GetAccessControl();

        IdentityReference srcOwner = srcSecurity.GetOwner(typeof(SecurityIdentifier));
        IdentityReference destOwner = destSecurity.GetOwner(typeof(SecurityIdentifier));

        // Owners are compared as SIDs; an owner that cannot be read on either side counts as a
        // mismatch.
        if (srcOwner != null && destOwner != null && srcOwner.Equals(destOwner))
        {
            return;
        }
        else
        {
            throw new Exception("Source and destination directory owners mismatch.");
        }
    }
}
