/*
 * Tests for SpaceCheck.Compute, which builds one VolumeNeed for each drive touched. Each test
 * gives the expected required bytes and whether the drive has enough space, known or unknown.
 */
using HyperVCleanup.Core;

namespace HyperVCleanup.Core.Tests;

public class SpaceCheckTests
{
    [Fact]
    public void Compute_ChargesMovedDisksAndBackupsToTheTargetDrive()
    {
        var (fs, inventory) = Scenario.Create();
        var analysis = Scenario.Analyze(fs, inventory);
        // Free space is set to headroom plus 62. That is one byte below headroom plus the 63 bytes
        // expected, so IsEnough has to come out false.
        fs.Free[@"D:\"] = VolumeNeed.Headroom + 62;

        var need = Assert.Single(SpaceCheck.Compute(fs, analysis.Vms, analysis.Orphans, CleanupMode.MoveToBackup, @"D:\Backup"));

        // 40 for WEB01's disk from E:, 16 + 7 for the leftovers from E: and F:; the one on D: stays.
        Assert.Equal((@"D:\", 63L), (need.Volume, need.RequiredBytes));
        Assert.False(need.IsEnough);
    }

    [Fact]
    public void Compute_SkipsInPlaceRenamesAndCountsTheLargestSameDriveCopy()
    {
        var fs = new MemoryFileSystem();
        fs.AddFile(@"D:\VMs\a.vhdx", 100);
        fs.AddFile(@"D:\VMs\b.vhdx", 30);
        fs.AddFile(@"D:\x\c.vhdx", 50);
        VmFinding Finding(string state, string source, string destination)
        {
            var finding = new VmFinding { Vm = new VmInfo { State = state }, NeedsRename = true };
            finding.DiskOperations.Add(new DiskRename(source, destination));
            return finding;
        }
        var vms = new[]
        {
            Finding("Off", @"D:\VMs\a.vhdx", @"D:\VMs\A_disk1.vhdx"),
            Finding("Running", @"D:\VMs\b.vhdx", @"D:\VMs\B_disk1.vhdx"),
            Finding("Off", @"D:\x\c.vhdx", @"D:\y\c.vhdx")
        };
        // The only orphan is on E: and the mode is Delete, so removing it adds no volume entry;
        // that is why Assert.Single expects just D:.
        var orphan = new OrphanItem { Path = @"E:\old.vhdx", SizeBytes = 500 };

        var need = Assert.Single(SpaceCheck.Compute(fs, vms, new[] { orphan }, CleanupMode.Delete, @"D:\Backup"));

        // Only c.vhdx, moved from D:\x to D:\y, adds its 50 bytes. The 100-byte a.vhdx, renamed
        // inside its own folder, adds nothing.
        Assert.Equal(50, need.RequiredBytes);
        Assert.True(need.IsEnough);
        // No Free entry is set for D:, so GetFreeBytes returns null. The need is reported as
        // unknown and still passes as enough.
        Assert.False(need.IsKnown);
    }
}
