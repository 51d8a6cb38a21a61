/*
 * Builds a VimHost in this process with three datastores, each backed by its own folder under a
 * temporary directory unique to this Lab. Unless told not to, it connects the library to that
 * host. It adds helpers that create VMs with chosen disks and call SnapshotVM with all its out
 * values collected. The datastores exist before any VM is added, and VM writes the .vmx into the
 * ds1 folder. Dispose shuts the host and deletes the whole directory tree, so each test holds a
 * Lab in a using block.
 */
using System;
using System.IO;
using Vim25Api;

namespace VCB_COM_4_0.Tests
{
    /// <summary>
    /// A stand-in host with datastores ds1 (VMFS), ds2 (NFS) and ds3 (vsan) in a temporary folder,
    /// and the library as the backup engine holds it.
    /// </summary>
    public sealed class Lab : IDisposable
    {
        /// <summary>
        /// SessionTests expect GetVIVersion and GetESXServerVersion to return the two version
        /// strings given here.
        /// </summary>
        public readonly VimHost Host = new VimHost("root", "secret", "7.0.3.0", "7.0.3");
        /// <summary>
        /// A new GUID for each Lab keeps tests from sharing folders. The "N" format writes the GUID
        /// as 32 hex digits with no hyphens.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "vcb-tests-" + Guid.NewGuid().ToString("N"));
        public readonly VCB_COM_4_0 Com = new VCB_COM_4_0();
        public readonly ManagedObjectReference Ds1, Ds2, Ds3;

        /// <summary>
        /// Passing false lets a test call the library before Connect, or connect with other
        /// credentials.
        /// </summary>
        public Lab(bool connect = true)
        {
            Ds1 = Host.AddDatastore("ds1", "VMFS", Folder("ds1"));
            Ds2 = Host.AddDatastore("ds2", "NFS", Folder("ds2"));
            Ds3 = Host.AddDatastore("ds3", "vsan", Folder("ds3"));
            // A nonzero return throws the library's Ex_Local, so a failed setup shows why it
            // failed.
            if (connect && Com.Connect(Host.Url, "root", "secret") != 0)
                throw Com.Ex_Local;
        }

        /// <summary>
        /// CreateDirectory also returns a folder that already exists and creates any missing
        /// parents. A name such as "ds1/web" can therefore be asked for more than once.
        /// </summary>
        public string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        }

        /// <summary>A VM with an LSI Logic controller (key 1000) and its .vmx file in ds1.</summary>
        public ManagedObjectReference VM(string name, string uuid, bool toolsRunning, params VirtualDevice[] devices)
        {
            // SnapshotVMTests compare this file byte for byte with the copy saved in the config
            // folder.
            File.WriteAllText(Path.Combine(Folder("ds1/" + name), name + ".vmx"), "displayName = \"" + name + "\"\n");
            VirtualMachineConfigInfo config = new VirtualMachineConfigInfo();
            config.files = new VirtualMachineFileInfo { vmPathName = "[ds1] " + name + "/" + name + ".vmx" };
            // The array has one extra slot, at index 0, for the controller. Three disks give an
            // array of four devices.
            config.hardware = new VirtualHardware { device = new VirtualDevice[devices.Length + 1] };
            config.hardware.device[0] = new VirtualLsiLogicController { key = 1000, busNumber = 0 };
            // The devices keep the order the caller gives. The saved config is checked against
            // that order.
            devices.CopyTo(config.hardware.device, 1);
            return Host.AddVM(name, uuid, config, toolsRunning);
        }

        public static VirtualDevice Disk(int key, int controllerKey, int unitNumber, VirtualDeviceFileBackingInfo backing)
        {
            return new VirtualDevice { key = key, controllerKey = controllerKey, unitNumber = unitNumber, backing = backing };
        }

        public static VirtualDiskFlatVer2BackingInfo Flat(string fileName, ManagedObjectReference datastore, string diskMode = "persistent")
        {
            return new VirtualDiskFlatVer2BackingInfo { fileName = fileName, datastore = datastore, diskMode = diskMode };
        }

        /// <summary>SnapshotVM with its out values; a null folder saves no config.</summary>
        public Snap Snapshot(string uuid, string hostName, string folder, string password = "secret")
        {
            Snap s = new Snap();
            // The saveConfig argument is true exactly when a folder is given. The password also
            // reaches the .vmx download, which SnapshotVMTests checks with a wrong one.
            s.Ret = Com.SnapshotVM(7, 3, "root", password, uuid, hostName, folder, folder != null, out s.SnapURL, out s.SnapID, out s.SnapURLCount, out s.VMXPath, out s.MorefID, out s.CountofVMwithUUID, out s.FoundHostName, out s.ProxyURL, out s.ProxyURLCount, out s.DatastoreType);
            return s;
        }

        public void Dispose()
        {
            // The host is shut first, and then its datastore folders are deleted.
            Host.Dispose();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// These are fields and not properties because C# can pass only fields or variables as out
    /// arguments.
    /// </summary>
    public class Snap
    {
        public int Ret, SnapURLCount, CountofVMwithUUID, FoundHostName, ProxyURLCount;
        public string SnapURL, SnapID, VMXPath, MorefID, ProxyURL;
        public int[] DatastoreType;
    }
}
