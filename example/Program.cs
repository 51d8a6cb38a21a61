/*
 * Builds a throwaway folder tree that stands in for two datastores and writes a .vmx into it. It
 * then registers a matching host, datastores and VM, and drives VCB_COM_4_0 through Connect, the
 * two version queries, SnapshotVM and FindAndDeleteBackupSnapshotEx in that order.
 * FindAndDeleteBackupSnapshotEx goes through the service that Connect stores. It also takes the
 * SnapID and MorefID that SnapshotVM hands back. Every status code and the gathered LogCacheMsg go
 * to the console, and the folder tree is removed at the end.
 */
using System;
using System.IO;
using Vim25Api;

namespace VCB_COM_4_0.Example
{
    /// <summary>
    /// Plays the native backup engine's part against the stand-in vSphere host of stubs/Vim25Api:
    /// a host with two datastores and a VM with two disks and its .vmx file, then the library's
    /// calls in the engine's order, printing what each gives back.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            // A fresh GUID in the folder name keeps separate runs from sharing or overwriting each
            // other's folders.
            string root = Path.Combine(Path.GetTempPath(), "vcb-example-" + Guid.NewGuid().ToString("N"));
            string vmfsFolder = Path.Combine(root, "datastore1");
            string nfsFolder = Path.Combine(root, "nfs-store");
            string configFolder = Path.Combine(root, "config");
            Directory.CreateDirectory(Path.Combine(vmfsFolder, "web01"));
            Directory.CreateDirectory(Path.Combine(nfsFolder, "web01"));
            Directory.CreateDirectory(configFolder);
            // datastore1 maps to vmfsFolder, so the host serves this file for vmPathName
            // "[datastore1] web01/web01.vmx" at /folder/web01/web01.vmx with dsName=datastore1,
            // which is the URL getVMXFiles builds.
            File.WriteAllText(Path.Combine(vmfsFolder, "web01", "web01.vmx"), "displayName = \"web01\"\nscsi0:0.fileName = \"web01.vmdk\"\nscsi0:1.fileName = \"/vmfs/volumes/nfs-store/web01/web01.vmdk\"\n");

            using (VimHost host = new VimHost("root", "vmware", "6.7.3", "6.7.0"))
            {
                // GetDataStoreType turns these summary.type values into 1 for VMFS and 2 for NFS.
                ManagedObjectReference vmfs = host.AddDatastore("datastore1", "VMFS", vmfsFolder);
                ManagedObjectReference nfs = host.AddDatastore("nfs-store", "NFS", nfsFolder);
                VirtualMachineConfigInfo config = new VirtualMachineConfigInfo();
                config.files = new VirtualMachineFileInfo { vmPathName = "[datastore1] web01/web01.vmx" };
                config.hardware = new VirtualHardware();
                // Both disks hang off controller key 1000, on units 0 and 1. Both files are named
                // web01.vmdk, on different datastores.
                config.hardware.device = new VirtualDevice[]
                {
                    new VirtualLsiLogicController { key = 1000, busNumber = 0 },
                    new VirtualDevice { key = 2000, controllerKey = 1000, unitNumber = 0, backing = new VirtualDiskFlatVer2BackingInfo { fileName = "[datastore1] web01/web01.vmdk", datastore = vmfs, diskMode = "persistent" } },
                    new VirtualDevice { key = 2001, controllerKey = 1000, unitNumber = 1, backing = new VirtualDiskFlatVer2BackingInfo { fileName = "[nfs-store] web01/web01.vmdk", datastore = nfs, diskMode = "persistent" } },
                };
                string uuid = "4211a5c8-5b5d-3c4e-9f0e-1d2a3b4c5d6e";
                // With toolsRunning true, a quiesced CreateSnapshot on this host succeeds; with
                // false, the task would end in a ToolsUnavailable error.
                host.AddVM("web01", uuid, config, true);

                VCB_COM_4_0 com = new VCB_COM_4_0();
                // host.Url is the loopback "/sdk" address under which the host registered itself;
                // Connect prints 0 on success or -1 on an exception.
                Console.WriteLine("Connect: " + com.Connect(host.Url, "root", "vmware"));
                string version;
                Console.WriteLine("GetVIVersion: " + com.GetVIVersion(out version) + ", " + version);
                Console.WriteLine("GetESXServerVersion: " + com.GetESXServerVersion(out version) + ", " + version);

                string SnapURL, SnapID, VMXPath, MorefID, proxyURL;
                int SnapURLCount, countofVMwithUUID, foundHostName, proxyURLCount;
                int[] datastoreType;
                int ret = com.SnapshotVM(1, 1, "root", "vmware", uuid, "web01", configFolder, true, out SnapURL, out SnapID, out SnapURLCount, out VMXPath, out MorefID, out countofVMwithUUID, out foundHostName, out proxyURL, out proxyURLCount, out datastoreType);
                Console.WriteLine("SnapshotVM: " + ret);
                Console.WriteLine("  SnapURL: " + SnapURL + " (" + SnapURLCount + ")");
                Console.WriteLine("  SnapID: " + SnapID + ", MorefID: " + MorefID + ", VMXPath: " + VMXPath);
                Console.WriteLine("  countofVMwithUUID: " + countofVMwithUUID + ", foundHostName: " + foundHostName);
                Console.WriteLine("  proxyURL: " + proxyURL + " (" + proxyURLCount + ")");
                Console.WriteLine("  datastoreType: " + (datastoreType == null ? "null" : string.Join(",", datastoreType)));
                // Ex_Local is set only when an exception is caught and is never cleared, so it may
                // hold an error from any earlier call.
                if (com.Ex_Local != null)
                    Console.WriteLine("  Ex_Local: " + com.Ex_Local.Message);
                foreach (string file in Directory.GetFiles(configFolder))
                    Console.WriteLine("  wrote " + file + " (" + new FileInfo(file).Length + " bytes)");

                // Because MorefID is not empty here, the VM is not looked up by UUID. The result
                // is 0, -1 or -112.
                Console.WriteLine("FindAndDeleteBackupSnapshotEx: " + com.FindAndDeleteBackupSnapshotEx(uuid, SnapID, MorefID));
                Console.WriteLine("LogCacheMsg:\n" + com.LogCacheMsg);
            }
            // This runs after the host has been disposed and its listener closed; the recursive
            // delete also removes any files written into configFolder.
            Directory.Delete(root, true);
        }
    }
}
