using System;

using System.Runtime.InteropServices;

using Vim25Api;
using System.Net;
using System.Collections.Generic;

namespace VCB_COM_4_0
{
    public partial class VCB_COM_4_0 : IDotNetInterface
    {
        // Set by Connect once the login succeeds; every other call goes through them.
        private VimService Vim_Service = null;
        private ServiceContent Service_Content = null;

        // Read by the caller after each call: what happened, and the last exception.
        public string LogCacheMsg = "";
        public Exception Ex_Local = null;

        /// <summary>
        /// Opens a session on the host at ESXServerURL (for example "https://esx01/sdk"). It
        /// returns 0 on success and -1 on an exception, with the error stored in Ex_Local.
        /// </summary>
        public int Connect([MarshalAs(UnmanagedType.LPWStr)] string ESXServerURL, [MarshalAs(UnmanagedType.LPWStr)] string ESXUserName, [MarshalAs(UnmanagedType.LPWStr)] string ESXPassword)
        {
            try
            {
                ManagedObjectReference serviceInstance = new ManagedObjectReference();
                serviceInstance.type = "ServiceInstance";
                serviceInstance.Value = "ServiceInstance";

                VimService service = new VimService();
                service.Url = ESXServerURL;
                ServiceContent content = service.RetrieveServiceContent(serviceInstance);
                service.Login(content.sessionManager, ESXUserName, ESXPassword, null);

                Vim_Service = service;
                Service_Content = content;
                LogCacheMsg += " Connected to " + ESXServerURL + "\n";
                return 0;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                {
                    Ex_Local = new Exception(e.ToString() + "\n" + "Inner:" + e.InnerException.ToString() + "\n");
                }
                else
                {
                    Ex_Local = e;
                }
                return -1;
            }
        }

        /// <summary>
        /// Deletes the snapshot SnapID of the VM MorefID, or of the VM with the UUID strVMUUID
        /// when MorefID is empty. Snapshots below it are kept. It returns 0 once the snapshot is
        /// removed, -1 when it is not found or the remove task fails, and -112 on an exception,
        /// with the error stored in Ex_Local.
        /// </summary>
        public int FindAndDeleteBackupSnapshotEx([MarshalAs(UnmanagedType.LPWStr)] string strVMUUID, [MarshalAs(UnmanagedType.LPWStr)] string SnapID, [MarshalAs(UnmanagedType.LPWStr)] string MorefID)
        {
            try
            {
                ManagedObjectReference VMMor = null;
                if (!String.IsNullOrEmpty(MorefID))
                {
                    VMMor = new ManagedObjectReference();
                    VMMor.type = "VirtualMachine";
                    VMMor.Value = MorefID;
                }
                else
                {
                    int countofVMwithUUID = 0;
                    int foundHostName = 0;
                    VMMor = FindUniqueVMByUuid_Hostname(Service_Content.searchIndex, null, strVMUUID, true, false, false, null, out countofVMwithUUID, out foundHostName);
                }

                ManagedObjectReference SnapMor = null;
                if (VMMor != null)
                {
                    VirtualMachineSnapshotInfo snapInfo = (VirtualMachineSnapshotInfo)GetDynamicProperty(VMMor, "snapshot");
                    if (snapInfo != null)
                    {
                        SnapMor = FindSnapshotInTree(snapInfo.rootSnapshotList, SnapID);
                    }
                }

                if (SnapMor == null)
                {
                    LogCacheMsg += " Snapshot " + SnapID + " not found for deletion\n";
                    return -1;
                }

                ManagedObjectReference RemoveTaskMor = Vim_Service.RemoveSnapshot_Task(SnapMor, false, true, true);
                object[] result = this.WaitForTaskValues(RemoveTaskMor, new String[] { "info.state", "info.error" }, new String[] { "state" }, new Object[][] { new Object[] { TaskInfoState.success, TaskInfoState.error } });
                if (result[0].Equals(TaskInfoState.error))
                {
                    LogCacheMsg += " Snapshot " + SnapID + " deletion failed\n";
                    return -1;
                }

                LogCacheMsg += " Snapshot " + SnapID + " deleted\n";
                return 0;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                {
                    Ex_Local = new Exception(e.ToString() + "\n" + "Inner:" + e.InnerException.ToString() + "\n");
                }
                else
                {
                    Ex_Local = e;
                }
                return -112;
            }
        }

        /// <summary>
        /// Walks the snapshot tree, children included, for the snapshot whose Value is SnapID.
        /// Returns its reference, or null.
        /// </summary>
        private ManagedObjectReference FindSnapshotInTree(VirtualMachineSnapshotTree[] snapTree, string SnapID)
        {
            if (snapTree == null)
                return null;
            foreach (VirtualMachineSnapshotTree node in snapTree)
            {
                if (node.snapshot.Value == SnapID)
                    return node.snapshot;
                ManagedObjectReference found = FindSnapshotInTree(node.childSnapshotList, SnapID);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Finds the VMs with the UUID. countofVMwithUUID is how many there are. One VM is
        /// returned as it is; among several, foundHostName counts those named hostName, and the VM
        /// is returned only when exactly one is. Otherwise the result is null.
        /// </summary>
        private ManagedObjectReference FindUniqueVMByUuid_Hostname(ManagedObjectReference searchIndex, ManagedObjectReference datacenter, string uuid, bool vmSearch, bool instanceUuid, bool instanceUuidSpecified, string hostName, out int countofVMwithUUID, out int foundHostName)
        {
            ManagedObjectReference[] VMMors = Vim_Service.FindAllByUuid(searchIndex, datacenter, uuid, vmSearch, instanceUuid, instanceUuidSpecified);
            countofVMwithUUID = (VMMors == null) ? 0 : VMMors.Length;
            foundHostName = 0;

            if (countofVMwithUUID == 1)
                return VMMors[0];

            ManagedObjectReference VMMor = null;
            for (int i = 0; i < countofVMwithUUID; i++)
            {
                if ((string)GetDynamicProperty(VMMors[i], "name") == hostName)
                {
                    foundHostName += 1;
                    VMMor = VMMors[i];
                }
            }
            return (foundHostName == 1) ? VMMor : null;
        }

        /// <summary>
        /// Reads the properties filterProps of the task until, for each i, the property whose
        /// name ends with endWaitProps[i] holds one of expectedVals[i]. Returns the values in
        /// filterProps order; a property that is not set gives null.
        /// </summary>
        private object[] WaitForTaskValues(ManagedObjectReference task, string[] filterProps, string[] endWaitProps, object[][] expectedVals)
        {
            while (true)
            {
                object[] values = new object[filterProps.Length];
                foreach (DynamicProperty prop in GetDynamicProperties(task, filterProps))
                {
                    values[Array.IndexOf(filterProps, prop.name)] = prop.val;
                }

                bool reached = true;
                for (int i = 0; i < endWaitProps.Length; i++)
                {
                    int index = Array.FindIndex(filterProps, name => name.EndsWith(endWaitProps[i]));
                    if (Array.IndexOf(expectedVals[i], values[index]) < 0)
                        reached = false;
                }
                if (reached)
                    return values;

                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// The value of one property path of the object, such as "summary.type", or null when the
        /// property is not set.
        /// </summary>
        private object GetDynamicProperty(ManagedObjectReference mor, string propertyName)
        {
            DynamicProperty[] dynProps = GetDynamicProperties(mor, new String[] { propertyName });
            return (dynProps.Length > 0) ? dynProps[0].val : null;
        }

        /// <summary>
        /// The property paths of one object that are set, read with RetrieveProperties.
        /// </summary>
        private DynamicProperty[] GetDynamicProperties(ManagedObjectReference mor, string[] pathSet)
        {
            PropertySpec[] props = new PropertySpec[1] { new PropertySpec() };
            props[0].all = false;
            props[0].allSpecified = true;
            props[0].type = mor.type;
            props[0].pathSet = pathSet;

            PropertyFilterSpec spec = new PropertyFilterSpec();
            spec.propSet = props;
            spec.objectSet = new ObjectSpec[] { new ObjectSpec() };
            spec.objectSet[0].skip = false;
            spec.objectSet[0].obj = mor;

            ObjectContent[] objectContents = Vim_Service.RetrieveProperties(Service_Content.propertyCollector, new PropertyFilterSpec[] { spec });
            if (objectContents == null || objectContents.Length <= 0 || objectContents[0].propSet == null)
                return new DynamicProperty[0];
            return objectContents[0].propSet;
        }

        /// <summary>
        /// The datastore's type as the caller numbers it: VMFS 1, NFS and NFS41 2, vsan 3, VVOL 4,
        /// and 0 for any other type or no datastore.
        /// </summary>
        private int GetDataStoreType(ManagedObjectReference datastore)
        {
            if (datastore == null)
                return 0;

            switch ((string)GetDynamicProperty(datastore, "summary.type"))
            {
                case "VMFS":
                    return 1;
                case "NFS":
                case "NFS41":
                    return 2;
                case "vsan":
                    return 3;
                case "VVOL":
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// True when two of the first count '*'-terminated paths in SnapURL end in the same file
        /// name, ignoring case, since the copies land in one Windows folder.
        /// </summary>
        private bool IsVMHasDuplicateFileName(string SnapURL, int count)
        {
            string[] paths = SnapURL.Split('*');
            HashSet<string> fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < count; i++)
            {
                if (!fileNames.Add(paths[i].Substring(paths[i].LastIndexOf('/') + 1)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when some path's simple-format name, placed in a folder of folderLength
        /// characters, reaches MAX_PATH (260).
        /// </summary>
        private bool IsVMHasMaxPathFile(string SnapURL, int folderLength)
        {
            foreach (string path in SnapURL.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string simpleName = URLSimpleFormat(path);
                if (simpleName != null && folderLength + 1 + simpleName.Length >= 260)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The datastore name and the file name joined by '_': "[ds1] vm/disk.vmdk" gives
        /// "ds1_disk.vmdk". A path that does not start with a [name] gives null.
        /// </summary>
        private string URLSimpleFormat(string path)
        {
            int endmarker = path.IndexOf(']');
            if (!path.StartsWith("[") || endmarker < 0)
                return null;
            return path.Substring(1, endmarker - 1) + "_" + path.Substring(Math.Max(path.LastIndexOf('/'), endmarker) + 1).Trim();
        }

        /// <summary>
        /// Like URLSimpleFormat with the number datastoreNumber for the datastore name:
        /// "[ds1] vm/disk.vmdk" and 1 give "1_disk.vmdk".
        /// </summary>
        private string URLDataStoreFormat(string path, int datastoreNumber)
        {
            string simpleName = URLSimpleFormat(path);
            if (simpleName == null)
                return null;
            return datastoreNumber + simpleName.Substring(path.IndexOf(']') - 1);
        }

        /// <summary>
        /// Downloads the VM's configuration file (config.files.vmPathName, when it ends with
        /// extension) through the host's datastore file access into folder. The datacenter is
        /// found by following the parents of the VM. A failure throws.
        /// </summary>
        private void getVMXFiles(string folder, ManagedObjectReference VMMor, VirtualMachineConfigInfo config, string extension, string ESXUserName, string ESXPassword)
        {
            string vmPathName = config.files.vmPathName;
            if (vmPathName == null || !vmPathName.EndsWith(extension))
                return;

            string dsName = vmPathName.Substring(1, vmPathName.IndexOf(']') - 1);
            string filePath = vmPathName.Substring(getVolumeName(dsName).Length).Trim();
            string fileName = filePath.Substring(filePath.LastIndexOf('/') + 1);

            ManagedObjectReference dcMor = VMMor;
            while (dcMor.type != "Datacenter")
            {
                dcMor = (ManagedObjectReference)GetDynamicProperty(dcMor, "parent");
            }
            string dcName = (string)GetDynamicProperty(dcMor, "name");

            string url = new Uri(Vim_Service.Url).GetLeftPart(UriPartial.Authority) + "/folder/" + filePath + "?dcPath=" + Uri.EscapeDataString(dcName) + "&dsName=" + Uri.EscapeDataString(dsName);
            using (WebClient client = new WebClient())
            {
                client.Credentials = new NetworkCredential(ESXUserName, ESXPassword);
                client.DownloadFile(url, folder + "\\" + fileName);
            }
            LogCacheMsg += " " + fileName + " file downloaded\n";
        }
    }
}
