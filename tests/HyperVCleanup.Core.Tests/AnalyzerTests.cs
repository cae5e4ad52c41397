using HyperVCleanup.Core;

namespace HyperVCleanup.Core.Tests;

public class AnalyzerTests
{
    [Fact]
    public void Analyze_FindsVmInReplicaFolderAndLeftovers()
    {
        var (fs, inventory) = Scenario.Create();
        fs.AddFile(@"E:\Replica\Other\unrelated.vhdx", 3);

        var result = Scenario.Analyze(fs, inventory);

        Assert.Equal(new[] { "APP01", "WEB01" }, result.Vms.Select(v => v.Vm.Name));
        Assert.Equal(VmStatus.NoAction, result.Vms[0].Status);
        var web = result.Vms[1];
        Assert.Equal(VmStatus.ActionRecommended, web.Status);
        Assert.True(web.CanApply && web.NeedsMove && web.NeedsRename);
        Assert.Equal(@"D:\Hyper-V", web.NewVirtualMachinePath);
        var op = Assert.Single(web.DiskOperations);
        Assert.Equal(@"D:\Hyper-V\Virtual Hard Disks\WEB01_disk1.vhdx", op.DestinationPath);

        var orphans = result.Orphans.ToDictionary(o => o.Path, WinPath.Comparer);
        Assert.Equal(4, orphans.Count);
        Assert.Equal(OrphanKind.ReplicaFolder, orphans[Scenario.LeftoverFolder].Kind);
        Assert.Equal(15, orphans[Scenario.LeftoverFolder].SizeBytes);
        Assert.Equal(2, orphans[Scenario.LeftoverFolder].Files.Count);
        Assert.Equal(OrphanKind.ConfigurationFile, orphans[Scenario.LeftoverConfig].Kind);
        Assert.True(orphans[Scenario.LeftoverDisk].SuggestSelected);
        Assert.False(orphans[Scenario.ExtraDisk].SuggestSelected);
        Assert.Equal(new[] { Scenario.EmptyFolder }, result.EmptyReplicaFolders);
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public void VmRules_BlockOrWarnWhereAMoveIsUnsafe()
    {
        var (fs, inventory) = Scenario.Create();
        var web = inventory.Vms[0];

        web.State = "Running";
        Assert.False(Scenario.Analyze(fs, inventory).Vms[1].CanApply);
        Assert.True(Scenario.Analyze(fs, inventory, new AppSettings { AllowLiveStorageMigration = true }).Vms[1].CanApply);

        web.State = "Off";
        web.CheckpointCount = 1;
        var withCheckpoints = Scenario.Analyze(fs, inventory).Vms[1];
        Assert.Equal(VmStatus.Warning, withCheckpoints.Status);
        Assert.Empty(withCheckpoints.DiskOperations);

        web.CheckpointCount = 0;
        fs.AddFile(@"D:\Hyper-V\Virtual Hard Disks\WEB01_disk1.vhdx", 1);
        var clash = Scenario.Analyze(fs, inventory).Vms[1];
        Assert.Equal(VmStatus.Warning, clash.Status);
        Assert.False(clash.HasActions);

        web.ReplicationMode = "Replica";
        Assert.Equal(VmStatus.ReplicaCopy, Scenario.Analyze(fs, inventory).Vms[1].Status);
    }

    [Fact]
    public void DiskNames_NumberIdeBeforeScsiAndAcceptDriveLetters()
    {
        var (fs, inventory) = Scenario.Create();
        inventory.Vms.Add(new VmInfo
        {
            Id = "66666666-6666-6666-6666-666666666666", Name = "SQL01", State = "Off", ConfigurationLocation = @"D:\VMs",
            Disks =
            {
                new VmDisk { Path = @"D:\VMs\SQL01_diskE.vhdx", ControllerType = "SCSI", ControllerLocation = 1 },
                new VmDisk { Path = @"D:\VMs\data.vhdx", ControllerType = "SCSI" },
                new VmDisk { Path = @"D:\VMs\sys.VHDX", ControllerType = "IDE" }
            }
        });

        var finding = Scenario.Analyze(fs, inventory).Vms[1];

        Assert.Equal(new[] { @"D:\VMs\sys.VHDX -> D:\VMs\SQL01_disk1.vhdx", @"D:\VMs\data.vhdx -> D:\VMs\SQL01_disk2.vhdx" },
            finding.DiskOperations.Select(o => $"{o.SourcePath} -> {o.DestinationPath}"));
        Assert.True(finding.NeedsRename && !finding.NeedsMove);

        var strict = Scenario.Analyze(fs, inventory, new AppSettings { AcceptLetterNames = false }).Vms[1];
        Assert.Equal(@"D:\VMs\SQL01_disk3.vhdx", strict.DiskOperations[2].DestinationPath);
    }
}
