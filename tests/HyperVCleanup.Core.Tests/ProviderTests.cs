using HyperVCleanup.Core;

namespace HyperVCleanup.Core.Tests;

public class ProviderTests
{
    [Fact]
    public void ParseInventory_ReadsThePowerShellJson()
    {
        const string json = """
            {"Host":{"HostName":"HV01","VirtualHardDiskPath":"D:\\Hyper-V\\Virtual Hard Disks","VirtualMachinePath":"D:\\Hyper-V",
             "ReplicaStoragePaths":["E:\\Replica"]},
             "Vms":[{"Id":"11111111-1111-1111-1111-111111111111","Name":"WEB01","State":"Off","CheckpointCount":0,
             "ReplicationMode":"None","ReplicationState":"Disabled","ConfigurationLocation":"D:\\Hyper-V","SnapshotFileLocation":"",
             "SmartPagingFilePath":"","Disks":[{"Path":"D:\\a.avhdx","Parents":["D:\\a.vhdx"],"ControllerType":"SCSI",
             "ControllerNumber":0,"ControllerLocation":2}]}]}
            """;

        var inventory = PowerShellHyperVProvider.ParseInventory(json);

        Assert.Equal(@"E:\Replica", Assert.Single(inventory.Host.ReplicaStoragePaths));
        var vm = Assert.Single(inventory.Vms);
        Assert.True(vm.IsOff);
        var disk = Assert.Single(vm.Disks);
        Assert.Equal((@"D:\a.vhdx", "SCSI", 2), (Assert.Single(disk.Parents), disk.ControllerType, disk.ControllerLocation));
    }

    [Fact]
    public void MoveScript_RenamesInPlaceAndMovesTheRestInOneCall()
    {
        var vm = new VmInfo
        {
            Id = "11111111-1111-1111-1111-111111111111", State = "Off",
            Disks = { new VmDisk { Path = @"D:\VMs\O'Brien.vhdx", ControllerType = "SCSI", ControllerLocation = 1 } }
        };
        var finding = new VmFinding { Vm = vm, NewVirtualMachinePath = @"D:\Hyper-V", MoveSnapshotPath = true };
        finding.DiskOperations.Add(new DiskRename(@"D:\VMs\O'Brien.vhdx", @"D:\VMs\WEB01_disk1.vhdx"));
        finding.DiskOperations.Add(new DiskRename(@"E:\R\x.vhdx", @"D:\VMs\WEB01_disk2.vhdx"));

        var script = PowerShellHyperVProvider.BuildMoveScript(finding);

        Assert.True(PowerShellHyperVProvider.IsInPlace(finding, finding.DiskOperations[0]));
        Assert.Contains(@"Rename-Item -LiteralPath 'D:\VMs\O''Brien.vhdx' -NewName 'WEB01_disk1.vhdx'", script);
        Assert.Contains(@"-ControllerType 'SCSI' -ControllerNumber 0 -ControllerLocation 1 | Set-VMHardDiskDrive -Path 'D:\VMs\WEB01_disk1.vhdx'", script);
        Assert.Contains(@"Move-VMStorage -VM $vm -VHDs @(@{ SourceFilePath = 'E:\R\x.vhdx'; DestinationFilePath = 'D:\VMs\WEB01_disk2.vhdx' })" +
            @" -VirtualMachinePath 'D:\Hyper-V' -SnapshotFilePath 'D:\Hyper-V'", script);

        vm.State = "Running";
        Assert.DoesNotContain("Rename-Item", PowerShellHyperVProvider.BuildMoveScript(finding));
    }
}
