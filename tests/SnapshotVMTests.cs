/*
 * Runs SnapshotVM through Lab on VMs with chosen disk layouts. The tests check the '*'-terminated
 * disk lists, datastore types, saved config and .vmx copy, and renaming of clashing file names.
 * They also check choosing a VM by UUID and host name, and that a failed call leaves no snapshot
 * that can be deleted.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Vim25Api;
using Xunit;

namespace VCB_COM_4_0.Tests
{
    public class SnapshotVMTests
    {
        /// <summary>
        /// Reads the vmconfig.dat that SnapshotVM writes into its folder, as a
        /// BinaryFormatter-serialized VirtualMachineConfigInfo. Returns the file name of each
        /// file-backed device in the saved device order.
        /// </summary>
        static string[] SavedDiskFiles(string folder)
        {
            using (Stream stream = File.OpenRead(Path.Combine(folder, "vmconfig.dat")))
            {
                VirtualMachineConfigInfo config = (VirtualMachineConfigInfo)new BinaryFormatter().Deserialize(stream);
                // Controllers have no file backing. The as cast gives null for them, so the Where
                // drops them.
                return config.hardware.device.Select(d => d.backing as VirtualDeviceFileBackingInfo).Where(b => b != null).Select(b => b.fileName).ToArray();
            }
        }

        [Fact]
        public void Snapshot_gives_the_scsi_boot_disk_first_and_saves_the_config()
        {
            using (Lab lab = new Lab())
            {
                // The disks are listed out of unit order, with the unit 1 data disk first.
                ManagedObjectReference vm = lab.VM("web", "uuid-web", true,
                    Lab.Disk(2001, 1000, 1, Lab.Flat("[ds2] web/data.vmdk", lab.Ds2)),
                    Lab.Disk(2000, 1000, 0, Lab.Flat("[ds1] web/web.vmdk", lab.Ds1)),
                    Lab.Disk(2002, 1000, 2, Lab.Flat("[ds3] web/logs.vmdk", lab.Ds3)));
                string folder = lab.Folder("config");

                Snap s = lab.Snapshot("uuid-web", "web", folder);

                Assert.Equal(0, s.Ret);
                // The disk on unit 0 comes first as the boot disk. The rest follow in device
                // order. Each entry ends with '*', and SnapURLCount counts the entries.
                Assert.Equal("[ds1] web/web.vmdk*[ds2] web/data.vmdk*[ds3] web/logs.vmdk*", s.SnapURL);
                Assert.Equal(3, s.SnapURLCount);
                // The types follow SnapURL order: ds1 (VMFS) gives 1, ds2 (NFS) gives 2, ds3
                // (vsan) gives 3.
                Assert.Equal(new[] { 1, 2, 3 }, s.DatastoreType);
                Assert.NotEqual("", s.SnapID);
                Assert.Equal(vm.Value, s.MorefID);
                // VMXPath holds the VM's moref and not the datastore path of the .vmx file.
                Assert.Equal("moref=" + vm.Value, s.VMXPath);
                // With no clashing file names, the proxy names are the same as the snapshot names.
                Assert.Equal(s.SnapURL, s.ProxyURL);
                // The saved config keeps the VM's own device order, not the boot-first order of
                // SnapURL.
                Assert.Equal(new[] { "[ds2] web/data.vmdk", "[ds1] web/web.vmdk", "[ds3] web/logs.vmdk" }, SavedDiskFiles(folder));
                Assert.Equal(File.ReadAllBytes(Path.Combine(lab.Root, "ds1/web/web.vmx")), File.ReadAllBytes(Path.Combine(folder, "web.vmx")));
            }
        }

        [Fact]
        public void Snapshot_gives_an_ide_boot_disk_first_and_leaves_out_independent_and_physical_rdm_disks()
        {
            using (Lab lab = new Lab())
            {
                // The SCSI controller 1000 has no unit 0 disk here. The only unit 0 disk sits on
                // IDE controller 200.
                lab.VM("db", "uuid-db", true,
                    new VirtualIDEController { key = 200, busNumber = 0 },
                    Lab.Disk(2000, 1000, 1, Lab.Flat("[ds1] db/data.vmdk", lab.Ds1)),
                    Lab.Disk(2001, 1000, 2, Lab.Flat("[ds1] db/temp.vmdk", lab.Ds1, "independent_persistent")),
                    Lab.Disk(2002, 1000, 3, new VirtualDiskRawDiskMappingVer1BackingInfo { fileName = "[ds2] db/lun.vmdk", datastore = lab.Ds2, diskMode = "persistent", compatibilityMode = "physicalMode" }),
                    Lab.Disk(3000, 200, 0, Lab.Flat("[ds2] db/db.vmdk", lab.Ds2)));

                Snap s = lab.Snapshot("uuid-db", "db", null);

                Assert.Equal(0, s.Ret);
                // The IDE unit 0 disk leads. The independent disk and the physical-mode RDM are
                // left out, which leaves two entries.
                Assert.Equal("[ds2] db/db.vmdk*[ds1] db/data.vmdk*", s.SnapURL);
                // The types follow the two kept disks: ds2 (NFS) and then ds1 (VMFS).
                Assert.Equal(new[] { 2, 1 }, s.DatastoreType);
                // Each disk that is left out is reported in LogCacheMsg with its file name.
                Assert.Contains("Skipping Independent Disk [ds1] db/temp.vmdk", lab.Com.LogCacheMsg);
                Assert.Contains("Skipping RDM Disk in physicalMode [ds2] db/lun.vmdk", lab.Com.LogCacheMsg);
            }
        }

        [Fact]
        public void Snapshot_renames_disks_that_share_a_file_name()
        {
            using (Lab lab = new Lab())
            {
                // The two file names differ only in case, and the test expects them to be treated
                // as a clash.
                lab.VM("app", "uuid-app", true,
                    Lab.Disk(2000, 1000, 0, Lab.Flat("[ds1] app/app.vmdk", lab.Ds1)),
                    Lab.Disk(2001, 1000, 1, Lab.Flat("[ds2] app/APP.vmdk", lab.Ds2)));
                string folder = lab.Folder("config");

                Snap s = lab.Snapshot("uuid-app", "app", folder);
                Assert.Equal(0, s.Ret);
                // For the clash, each proxy name gets its datastore name and an underscore as a
                // prefix.
                Assert.Equal("[ds1] app/ds1_app.vmdk*[ds2] app/ds2_APP.vmdk*", s.ProxyURL);
                Assert.Equal(2, s.ProxyURLCount);
                // The saved config carries the renamed proxy file names, so it matches ProxyURL.
                Assert.Equal(new[] { "[ds1] app/ds1_app.vmdk", "[ds2] app/ds2_APP.vmdk" }, SavedDiskFiles(folder));

                // A folder so long that a simple-format name would reach MAX_PATH: numbered names.
                string longFolder = lab.Folder(new string('x', 245 - lab.Root.Length - 1));
                s = lab.Snapshot("uuid-app", "app", longFolder);
                Assert.Equal(0, s.Ret);
                // Here SnapURL shows numbered -000001 names instead of the base disk names.
                Assert.Equal("[ds1] app/app-000001.vmdk*[ds2] app/APP-000001.vmdk*", s.SnapURL);
                // In this case the prefixes are the disk positions 1_ and 2_ and not the datastore
                // names.
                Assert.Equal("[ds1] app/1_app-000001.vmdk*[ds2] app/2_APP-000001.vmdk*", s.ProxyURL);
                Assert.Equal(new[] { "[ds1] app/1_app-000001.vmdk", "[ds2] app/2_APP-000001.vmdk" }, SavedDiskFiles(longFolder));
            }
        }

        [Fact]
        public void Snapshot_tells_an_unknown_vm_from_an_ambiguous_one()
        {
            using (Lab lab = new Lab())
            {
                // Two VMs share one UUID, so the UUID alone cannot pick a VM.
                ManagedObjectReference a = lab.VM("a", "uuid-twin", true, Lab.Disk(2000, 1000, 0, Lab.Flat("[ds1] a/a.vmdk", lab.Ds1)));
                lab.VM("b", "uuid-twin", true, Lab.Disk(2000, 1000, 0, Lab.Flat("[ds1] b/b.vmdk", lab.Ds1)));

                Snap s = lab.Snapshot("uuid-none", "a", null);
                // A UUID that matches no VM returns -110, and Ex_Local carries the message.
                Assert.Equal(-110, s.Ret);
                Assert.Contains("Error While retrieving VM Object", lab.Com.Ex_Local.Message);

                s = lab.Snapshot("uuid-twin", "c", null);
                // Two VMs match, and neither is named "c". The call returns -1100 and reports the
                // count of matches, with FoundHostName 0.
                Assert.Equal(-1100, s.Ret);
                Assert.Equal(2, s.CountofVMwithUUID);
                Assert.Equal(0, s.FoundHostName);

                // The host name breaks the tie: VM "a" is chosen, and FoundHostName becomes 1.
                s = lab.Snapshot("uuid-twin", "a", null);
                Assert.Equal(0, s.Ret);
                Assert.Equal(1, s.FoundHostName);
                Assert.Equal(a.Value, s.MorefID);
            }
        }

        [Fact]
        public void Snapshot_failures_leave_no_snapshot_behind()
        {
            using (Lab lab = new Lab())
            {
                lab.VM("off", "uuid-off", false, Lab.Disk(2000, 1000, 0, Lab.Flat("[ds1] off/off.vmdk", lab.Ds1)));
                Snap s = lab.Snapshot("uuid-off", "off", null);
                // With tools not running the call returns -1 and logs the ToolsUnavailable fault.
                Assert.Equal(-1, s.Ret);
                Assert.Contains("Fault : Vim25Api.ToolsUnavailable", lab.Com.LogCacheMsg);

                lab.VM("web", "uuid-web", true, Lab.Disk(2000, 1000, 0, Lab.Flat("[ds1] web/web.vmdk", lab.Ds1)));
                s = lab.Snapshot("uuid-web", "web", Path.Combine(lab.Root, "missing"));
                // A missing config folder gives -110, with the DirectoryNotFoundException kept in
                // Ex_Local.
                Assert.Equal(-110, s.Ret);
                Assert.IsType<DirectoryNotFoundException>(lab.Com.Ex_Local);
                // A delete of the returned snapshot ID finds nothing, so no snapshot from the
                // failed call remains.
                Assert.Equal(-1, lab.Com.FindAndDeleteBackupSnapshotEx("uuid-web", s.SnapID, s.MorefID));

                // The .vmx download takes the credentials that SnapshotVM is given.
                s = lab.Snapshot("uuid-web", "web", lab.Folder("config"), "wrong");
                Assert.Equal(-110, s.Ret);
                // The refused download records a message that contains 401, and again the delete
                // finds no snapshot.
                Assert.Contains("401", lab.Com.Ex_Local.Message);
                Assert.Equal(-1, lab.Com.FindAndDeleteBackupSnapshotEx("uuid-web", s.SnapID, s.MorefID));
            }
        }
    }
}
