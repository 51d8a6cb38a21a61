/*
 * Takes a quiesced snapshot, without memory, of a virtual machine that is found by UUID and host
 * name. It then builds a '*'-terminated list of the snapshot's disk file paths with the boot disk
 * first, plus a datastore type per path. On request it also saves the VM configuration with the
 * snapshot's device entries merged in, and fetches the VM's .vmx file. Every method reads the
 * connection state in Service_Content and Vim_Service, so a session must be set up before any
 * call. Progress goes to LogCacheMsg, and failures land in Ex_Local as negative return codes. Two
 * version getters and a volume-name helper share the same session state.
 */
using System;

using System.Runtime.InteropServices;

using System.Security.Cryptography.X509Certificates;
using Vim25Api;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;

namespace VCB_COM_4_0
{
    public partial class VCB_COM_4_0 : IDotNetInterface
    {

        /// <summary>
        /// Returns 0 on success. It returns -1100 when no VM was chosen but countofVMwithUUID is
        /// above zero, and -1 when the snapshot task ends in error. Any exception gives -110. Every
        /// path is a file name followed by '*', so two disks give SnapURL "a*b*" and SnapURLCount
        /// 2, with datastoreType[0] and [1] matching a and b. Only the -110 path sets Ex_Local. The
        /// -1 path writes the task fault to LogCacheMsg, and the -1100 path records nothing.
        /// </summary>
        public int SnapshotVM(int jobID, int sessionID,[MarshalAs(UnmanagedType.LPWStr)] string ESXUserName, [MarshalAs(UnmanagedType.LPWStr)] string ESXPassword, [MarshalAs(UnmanagedType.LPWStr)] string strVMUUID, [MarshalAs(UnmanagedType.LPWStr)] string VMhostName, [MarshalAs(UnmanagedType.LPWStr)] string strConfigBackingFile, bool bGetVMConfig, [MarshalAs(UnmanagedType.LPWStr)] out string SnapURL, [MarshalAs(UnmanagedType.LPWStr)] out string SnapID, out int SnapURLCount, out string VMXPath, [MarshalAs(UnmanagedType.LPWStr)] out string MorefID,out int countofVMwithUUID, out int foundHostName, [MarshalAs(UnmanagedType.LPWStr)] out string proxyURL, out int proxyURLCount, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4)] out int[] datastoreType)
        {
            /*
             * SnapURL contains the Snap Disks URL.
             * SnapID contains the Snap VM ID
             */

            ManagedObjectReference VMMor = new ManagedObjectReference();
            // Task returned by CreateSnapshot_Task. It is polled for its end state, and its
            // info.result property yields the snapshot reference.
            ManagedObjectReference SnapTaskMor = null;
            // Reference to the new snapshot. It is read from the task result and is used
            // afterwards as the object for the device and config queries.
            ManagedObjectReference VMSnapshot = null;

            // Set only once the snapshot reference has been read. From then on the catch block
            // deletes the snapshot, so a failed run leaves nothing behind. Before that point there
            // is no snapshot to remove.
            bool bSnapShotCreated = false;

            // Each path added to SnapURL adds its datastore type here, so the entries line up
            // with SnapURL, boot disk first.
            List<int> datastoreTypeList = new List<int>();

            // Every out parameter gets a value up front, so the early -1100 and -1 returns and the
            // catch path hand back empty strings and zero counts rather than unassigned values.
            SnapID = "";
            SnapURLCount = 0;
            SnapURL = "";
            VMXPath = "";
            proxyURL = "";
            proxyURLCount = 0;

            MorefID = "";

            countofVMwithUUID = 0;
            foundHostName = 0;
            
            // Stays null on every failure path. It becomes an array only just before success, once
            // all paths are known.
            datastoreType = null;

            // Declared outside the try so the catch block can close the file if serialization
            // throws after the file was opened.
            Stream configStream = null;

            // Overwritten on each path before the final return: 0 on success and -110 in the
            // catch. The -1100 and -1 cases return directly.
            int iRetVal = -1;

            // These two flags record which controller type, IDE or SCSI, the boot disk was found
            // on. They select which of the two placement rules below puts the boot disk first.
            Boolean scsiBootDiskFound = false;
            Boolean ideBootDiskFound = false;

            // deviceCount and devicesSeen let the first pass detect when it has reached the last
            // device. The SCSI boot disk is added only at that point.
            int deviceCount = 0;
            int devicesSeen = 0;

            // Path of the disk placed first. The second pass skips any disk whose path equals it,
            // so the boot disk is not listed twice. If no boot disk is added it stays empty, and
            // the second pass lists every eligible disk in device order.
            string bootDiskFileName = "";

            try
            {
                // A null UUID throws before any server call, so the result is -110 and there is no
                // snapshot to clean up.
                if (strVMUUID == null) throw new Exception("VMUUID is empty.\n");

                // The match count and host-name flag from the lookup are passed straight back to
                // the caller through the out parameters.
                VMMor = FindUniqueVMByUuid_Hostname(Service_Content.searchIndex, null, strVMUUID, true, false, false,VMhostName,out countofVMwithUUID, out foundHostName);


                if (VMMor == null)
                {
                    // A null reference with a nonzero count means matches existed but none was
                    // returned. This case is reported as -1100 without throwing, so Ex_Local is
                    // left unchanged.
                    if (countofVMwithUUID > 0)
                    {
                        iRetVal = -1100;
                        return iRetVal;
                    }
                    else
                    {
                        throw new Exception("Error While retrieving VM Object\n");
                    }
                }


                // DateTime.Now.ToString() follows the current culture. Slashes in the date part
                // become '-', while any colons and spaces in the time part stay.
                string curTime = DateTime.Now.ToString();
                curTime = curTime.Replace('/', '-');
                // For jobID 12 and sessionID 3 the name is the fixed prefix followed by "_J12_S3_"
                // and the adjusted time text.
                string snapshotName = "_PELLARA-BACKUP_J" + jobID + "_S" + sessionID + "_" + curTime;


                // The snapshot captures disk state only (no memory), and it asks for the guest
                // file system to be quiesced before the snapshot is taken.
                bool memorySnapshot = false;
                bool quiesceSnapshot = true;
                SnapTaskMor = Vim_Service.CreateSnapshot_Task(VMMor, snapshotName, "Automatically created by PellaRa Backup. Please do not delete it while backup job is in progress.", memorySnapshot, quiesceSnapshot);

                if (SnapTaskMor != null)
                {
                    // Waits on the task's info.state until it reaches success or error. result[0]
                    // holds the state reached, which is tested next.
                    object[] result = this.WaitForTaskValues(SnapTaskMor, new String[] { "info.state", "info.error" }, new String[] { "state" }, new Object[][] { new Object[] { TaskInfoState.success, TaskInfoState.error } });
                    // A failed task returns -1 right away. No snapshot reference was read, so no
                    // cleanup runs, and the fault details go only to LogCacheMsg.
                    if (result[0].Equals(TaskInfoState.error))
                    {
                        LogCacheMsg += " Snapshot creation failed for the VM " + VMhostName + "\n";
                        TaskInfo tInfo = (TaskInfo)this.GetDynamicProperty(SnapTaskMor, "info");
                        LocalizedMethodFault fault = tInfo.error;

                        if (fault != null)
                        {
                            LogCacheMsg += " Fault : " + fault.fault.ToString() + "\n";
                            LogCacheMsg += " Message : " + fault.localizedMessage + "\n";
                        }
                       
                        return -1;
                    }
                    else
                    {
                        LogCacheMsg += " Snapshot succesfully created for the VM " + VMhostName + "\n";

                        // Set before the snapshot lookup so the catch block can pass the VM
                        // reference to the snapshot cleanup call.
                        MorefID = VMMor.Value;

                        // One PropertySpec and one PropertyFilterSpec are built here and reused
                        // for every later query. Each query changes only the type, pathSet and
                        // target object, so the order of those changes matters.
                        PropertySpec[] props = new PropertySpec[1] { new PropertySpec() };
                        props[0].all = false;
                        props[0].allSpecified = true;
                        props[0].type = "Task";
                        props[0].pathSet = new String[] { "info.result" };

                        PropertyFilterSpec spec = new PropertyFilterSpec();
                        spec.propSet = props;
                        spec.objectSet = new ObjectSpec[] { new ObjectSpec() };
                        spec.objectSet[0].skip = false;
                        spec.objectSet[0].obj = SnapTaskMor;

                        // Reads info.result from the finished task. For a snapshot task this is
                        // the reference to the created snapshot.
                        ObjectContent[] taskContent = Vim_Service.RetrieveProperties(Service_Content.propertyCollector, new PropertyFilterSpec[] { spec });
                        if (taskContent == null || taskContent.Length <= 0)
                        {
                            throw new Exception("Failed to retrieve Snapshot properties from the VM. ObjectContent is null or empty.\n");
                        }

                        DynamicProperty[] dynPropsValue = taskContent[0].propSet;

                        // If the task has no result properties, the else branch throws "Error in
                        // getting the Snapshot Details", which gives -110.
                        if (dynPropsValue != null && dynPropsValue.Length > 0)
                        {
                            VMSnapshot = (ManagedObjectReference)dynPropsValue[0].val;
                            SnapID = VMSnapshot.Value;

                            // Points the shared spec at the snapshot object so that the next query
                            // returns the snapshot's device list rather than the VM's current one.
                            props[0].type = VMSnapshot.type;
                            props[0].pathSet = new String[] { "config.hardware.device" };
                            spec.objectSet[0].obj = VMSnapshot;
                            // Set before any further server call. Any failure from here on makes
                            // the catch block delete this snapshot.
                            bSnapShotCreated = true;

                            ObjectContent[] deviceContent = Vim_Service.RetrieveProperties(Service_Content.propertyCollector, new PropertyFilterSpec[] { spec });
                            if (deviceContent == null || deviceContent.Length <= 0 || deviceContent[0].propSet == null || deviceContent[0].propSet.Length <= 0)
                            {
                                throw new Exception("Error in getting the virtual machine devices\n");
                            }

                            dynPropsValue = deviceContent[0].propSet;
                            // The device list includes controllers and other hardware as well as
                            // disks. The passes below filter disks by backing type.
                            VirtualDevice[] deviceList = (VirtualDevice[])dynPropsValue[0].val;

                            VirtualDevice scsiBootDisk = null;

                            deviceCount = deviceList.Length;

                            // First pass. It looks for the boot disk and appends only that disk's
                            // path, then breaks out of the loop. The IDE case adds the boot disk
                            // as soon as it is found. The SCSI case waits until the last device.
                            foreach (VirtualDevice device in deviceList)
                            {
                                // Counts devices as they are visited. Comparing the count with
                                // deviceCount tells when the current device is the final entry.
                                devicesSeen = devicesSeen + 1;
                                // Devices with no backing, such as controllers, are skipped. The
                                // inner search still finds them by key in the full list.
                                if (device.backing != null)
                                {
                                    // Matching is done on the runtime type name of the backing, so
                                    // only these six disk backing classes count as disks. Other
                                    // backings, such as CD-ROM images, are ignored.
                                    if ((device.backing.GetType().Name.Equals("VirtualDiskFlatVer1BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskFlatVer2BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskSparseVer1BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskSparseVer2BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskRawDiskMappingVer1BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskSeSparseBackingInfo")))
                                    {
                                        // Only unit 0 is examined for the boot disk. Other disks
                                        // pass through to the ideBootDiskFound check, which then
                                        // treats them as the boot disk once an IDE unit 0 disk has
                                        // been seen.
                                        if ((device.unitNumber).Equals(0))
                                        {
                                            // Finds the disk's controller by matching its key with
                                            // the disk's controllerKey. Every branch then breaks,
                                            // so the search stops at the first device with that
                                            // key.
                                            foreach (VirtualDevice controller in deviceList)
                                            {
                                                if ((controller.key).Equals(device.controllerKey))
                                                {
                                                    // Only a controller on bus 0 can hold the boot disk.
                                                    // Any other bus number ends the search without
                                                    // setting either flag.
                                                    if ((((VirtualController)controller).busNumber).Equals(0))
                                                    {
                                                        // On an IDE bus-0 controller the flag is set and the
                                                        // same device goes on to the ideBootDiskFound block
                                                        // below.
                                                        if (controller.GetType().Name.Equals("VirtualIDEController"))
                                                        {
                                                            ideBootDiskFound = true;
                                                            break;
                                                        }
                                                        else if (controller.GetType().Name.Equals("VirtualBusLogicController") || controller.GetType().Name.Equals("VirtualLsiLogicController") || controller.GetType().Name.Equals("VirtualLsiLogicSASController") || controller.GetType().Name.Equals("ParaVirtualSCSIController"))
                                                        {
                                                            // A SCSI unit 0 disk on bus 0 is only remembered
                                                            // here. Its path is added at the end of the list so
                                                            // that an IDE boot disk found later still takes
                                                            // priority.
                                                            scsiBootDiskFound = true;
                                                            scsiBootDisk = device;
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            // Controller types other than IDE and the four SCSI
                                                            // types leave both flags unset, so this disk is not
                                                            // treated as the boot disk.
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }
                                            }//FIndBusNumberEnd
                                        }
                                        // If the IDE boot disk is independent, the continue leaves
                                        // ideBootDiskFound set. The next disk that is not
                                        // independent is then added as the first path instead.
                                        if (ideBootDiskFound)
                                        {
                                            // The six checks below make up the independent-disk
                                            // filter for the IDE case. Independent persistent or
                                            // nonpersistent disks are left out, and each check
                                            // reads diskMode from its own backing class.
                                            if (device.backing.GetType().Name.Equals("VirtualDiskFlatVer1BackingInfo"))
                                            {
                                                VirtualDiskFlatVer1BackingInfo backing = (VirtualDiskFlatVer1BackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                    continue;
                                            }

                                            if (device.backing.GetType().Name.Equals("VirtualDiskFlatVer2BackingInfo"))
                                            {
                                                VirtualDiskFlatVer2BackingInfo backing = (VirtualDiskFlatVer2BackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                    continue;
                                            }

                                            if (device.backing.GetType().Name.Equals("VirtualDiskSparseVer1BackingInfo"))
                                            {
                                                VirtualDiskSparseVer1BackingInfo backing = (VirtualDiskSparseVer1BackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                    continue;
                                            }


                                            if (device.backing.GetType().Name.Equals("VirtualDiskSparseVer2BackingInfo"))
                                            {
                                                VirtualDiskSparseVer2BackingInfo backing = (VirtualDiskSparseVer2BackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                    continue;
                                            }


                                            if (device.backing.GetType().Name.Equals("VirtualDiskRawDiskMappingVer1BackingInfo"))
                                            {
                                                VirtualDiskRawDiskMappingVer1BackingInfo backing = (VirtualDiskRawDiskMappingVer1BackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                    continue;
                                            }

                                            if (device.backing.GetType().Name.Equals("VirtualDiskSeSparseBackingInfo"))
                                            {
                                                VirtualDiskSeSparseBackingInfo backing = (VirtualDiskSeSparseBackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                    continue;

                                            }

                                            // All six disk backing classes are read through
                                            // VirtualDeviceFileBackingInfo to get the file name
                                            // and datastore. GetDataStoreType turns the datastore
                                            // into the integer stored next to the path.
                                            VirtualDeviceFileBackingInfo backingInfo = (VirtualDeviceFileBackingInfo)device.backing;
                                            bootDiskFileName = backingInfo.fileName;
                                            SnapURL += backingInfo.fileName;
                                            SnapURL += "*";
                                            SnapURLCount += 1;
                                            datastoreTypeList.Add(GetDataStoreType(backingInfo.datastore));
                                            break; //FIRST DISK(C:\) has  to be passed as the fisrt item in the SnapURL or at the beginning.
                                        }
                                        // Entered only when no IDE boot disk has been marked, so a
                                        // SCSI boot disk is used only on VMs without one.
                                        if (!(ideBootDiskFound))
                                        {
                                            // The SCSI boot disk is added only while a disk device
                                            // that is also the last entry in the device list is
                                            // being handled. scsiBootDisk may be an earlier device
                                            // than the one being handled.
                                            if (scsiBootDiskFound && (deviceCount == devicesSeen) && (scsiBootDisk != null))
                                            {
                                                // The same independent-disk filter is applied to the
                                                // remembered SCSI disk. Because this is the final
                                                // device, continue ends the first pass with no boot
                                                // disk added and bootDiskFileName still empty.
                                                if (scsiBootDisk.backing.GetType().Name.Equals("VirtualDiskFlatVer1BackingInfo"))
                                                {
                                                    VirtualDiskFlatVer1BackingInfo backing = (VirtualDiskFlatVer1BackingInfo)scsiBootDisk.backing;

                                                    if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                        continue;
                                                }

                                                if (scsiBootDisk.backing.GetType().Name.Equals("VirtualDiskFlatVer2BackingInfo"))
                                                {
                                                    VirtualDiskFlatVer2BackingInfo backing = (VirtualDiskFlatVer2BackingInfo)scsiBootDisk.backing;

                                                    if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                        continue;
                                                }

                                                if (scsiBootDisk.backing.GetType().Name.Equals("VirtualDiskSparseVer1BackingInfo"))
                                                {
                                                    VirtualDiskSparseVer1BackingInfo backing = (VirtualDiskSparseVer1BackingInfo)scsiBootDisk.backing;

                                                    if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                        continue;
                                                }


                                                if (scsiBootDisk.backing.GetType().Name.Equals("VirtualDiskSparseVer2BackingInfo"))
                                                {
                                                    VirtualDiskSparseVer2BackingInfo backing = (VirtualDiskSparseVer2BackingInfo)scsiBootDisk.backing;

                                                    if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                        continue;
                                                }


                                                if (scsiBootDisk.backing.GetType().Name.Equals("VirtualDiskRawDiskMappingVer1BackingInfo"))
                                                {
                                                    VirtualDiskRawDiskMappingVer1BackingInfo backing = (VirtualDiskRawDiskMappingVer1BackingInfo)scsiBootDisk.backing;

                                                    if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                        continue;
                                                }

                                                if (scsiBootDisk.backing.GetType().Name.Equals("VirtualDiskSeSparseBackingInfo"))
                                                {
                                                    VirtualDiskSeSparseBackingInfo backing = (VirtualDiskSeSparseBackingInfo)scsiBootDisk.backing;

                                                    if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                        continue;

                                                }

                                                // Adds the SCSI boot disk's path and datastore type
                                                // as the first entry, then ends the first pass.
                                                VirtualDeviceFileBackingInfo backingInfo = (VirtualDeviceFileBackingInfo)scsiBootDisk.backing;

                                                bootDiskFileName = backingInfo.fileName;
                                                SnapURL += backingInfo.fileName;
                                                SnapURL += "*";
                                                SnapURLCount += 1;
                                                datastoreTypeList.Add(GetDataStoreType(backingInfo.datastore));
                                                break;
                                            }
                                        }

                                    }

                                }
                            }//Device


                            // Second pass. It appends every remaining eligible disk in device-list
                            // order, logging each one it skips. The boot disk was already added
                            // and is excluded by its file name.
                            foreach (VirtualDevice device in deviceList)
                            {
                                if (device.backing != null)
                                {
                                    if ((device.backing.GetType().Name.Equals("VirtualDiskFlatVer1BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskFlatVer2BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskSparseVer1BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskSparseVer2BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskRawDiskMappingVer1BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskSeSparseBackingInfo")))
                                    {
                                        if (device.backing.GetType().Name.Equals("VirtualDiskFlatVer1BackingInfo"))
                                        {
                                            VirtualDiskFlatVer1BackingInfo backing = (VirtualDiskFlatVer1BackingInfo)device.backing;

                                            if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                            {
                                                LogCacheMsg += " Skipping Independent Disk " + backing.fileName + " for the backup.\n";
                                                continue;
                                            }
                                        }

                                        if (device.backing.GetType().Name.Equals("VirtualDiskFlatVer2BackingInfo"))
                                        {
                                            VirtualDiskFlatVer2BackingInfo backing = (VirtualDiskFlatVer2BackingInfo)device.backing;

                                            if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                            {
                                                LogCacheMsg += " Skipping Independent Disk " + backing.fileName + " for the backup.\n";
                                                continue;
                                            }
                                        }

                                        if (device.backing.GetType().Name.Equals("VirtualDiskSparseVer1BackingInfo"))
                                        {
                                            VirtualDiskSparseVer1BackingInfo backing = (VirtualDiskSparseVer1BackingInfo)device.backing;

                                            if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                            {
                                                LogCacheMsg += " Skipping Independent Disk " + backing.fileName + " for the backup.\n";
                                                continue;
                                            }

                                        }


                                        if (device.backing.GetType().Name.Equals("VirtualDiskSparseVer2BackingInfo"))
                                        {
                                            VirtualDiskSparseVer2BackingInfo backing = (VirtualDiskSparseVer2BackingInfo)device.backing;

                                            if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                            {
                                                LogCacheMsg += " Skipping Independent Disk " + backing.fileName + " for the backup.\n";
                                                continue;
                                            }
                                        }


                                        if (device.backing.GetType().Name.Equals("VirtualDiskRawDiskMappingVer1BackingInfo"))
                                        {
                                            VirtualDiskRawDiskMappingVer1BackingInfo backing = (VirtualDiskRawDiskMappingVer1BackingInfo)device.backing;

                                            // Physical-mode RDM disks are left out here, ahead of
                                            // the independent check. The first pass has no such
                                            // check on the boot disk.
                                            if (backing.compatibilityMode == "physicalMode")
                                            {
                                                LogCacheMsg += " Skipping RDM Disk in physicalMode " + backing.fileName + " for the backup.\n";
                                                continue;
                                            }
                                            else if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                            {
                                                LogCacheMsg += " Skipping Independent Disk " + backing.fileName + " for the backup.\n";
                                                continue;
                                            }
                                        }

                                        if (device.backing.GetType().Name.Equals("VirtualDiskSeSparseBackingInfo"))
                                        {
                                            VirtualDiskSeSparseBackingInfo backing = (VirtualDiskSeSparseBackingInfo)device.backing;

                                            if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                            {
                                                LogCacheMsg += " Skipping Independent Disk " + backing.fileName + " for the backup.\n";
                                                continue;
                                            }
                                        }

                                        // Reached only by disks that passed the filters above.
                                        // Their backing is read through the common file-backing
                                        // type for the path and datastore.
                                        VirtualDeviceFileBackingInfo backingInfo = (VirtualDeviceFileBackingInfo)device.backing;

                                        // Compares the full path string, so any disk whose path
                                        // equals the boot disk's is skipped.
                                        if (!(backingInfo.fileName.Equals(bootDiskFileName)))
                                        {
                                            SnapURL += backingInfo.fileName;
                                            SnapURL += "*";
                                            SnapURLCount += 1;
                                            datastoreTypeList.Add(GetDataStoreType(backingInfo.datastore));
                                        }
                                    }
                                }
                            }//Device
                            

                            // With no usable disk at all, the throw gives -110 and the new
                            // snapshot is deleted in the catch block.
                            if (SnapURLCount <= 0)
                            {
                                throw new Exception("SnapURLCount is zero. No Snapshot Disk URLs found.\n");
                            }
                            else
                            {
                                LogCacheMsg += " Got Snapshot Disk URLs for the VM" + VMhostName + "\n";
                            }

                            // The spec still targets the snapshot, so this reads the configuration
                            // as the snapshot recorded it.
                            props[0].pathSet = new String[] { "config" };

                            ObjectContent[] snapConfigContent = Vim_Service.RetrieveProperties(Service_Content.propertyCollector, new PropertyFilterSpec[] { spec });
                            if (snapConfigContent == null || snapConfigContent.Length <= 0 || snapConfigContent[0].propSet == null || snapConfigContent[0].propSet.Length <= 0)
                            {
                                throw new Exception("Error in getting the virtual machine snapshot config info\n");
                            }

                            dynPropsValue = snapConfigContent[0].propSet;
                            VirtualMachineConfigInfo snapConfigInfo = (VirtualMachineConfigInfo)dynPropsValue[0].val;

                            // Retargets the same spec with pathSet "config" at the VM itself to
                            // read its current configuration. Changing the type as well as the
                            // object keeps the filter valid for the VM.
                            props[0].type = VMMor.type;
                            spec.objectSet[0].obj = VMMor;
                            ObjectContent[] vmConfigContent = Vim_Service.RetrieveProperties(Service_Content.propertyCollector, new PropertyFilterSpec[] { spec });
                            if (vmConfigContent == null || vmConfigContent.Length <= 0 || vmConfigContent[0].propSet == null || vmConfigContent[0].propSet.Length <= 0)
                            {
                                throw new Exception("Error in getting the virtual machine config info.\n");
                            }

                            dynPropsValue = vmConfigContent[0].propSet;

                            VirtualMachineConfigInfo vmConfigInfo = (VirtualMachineConfigInfo)dynPropsValue[0].val;
          

                            // Merge step. Each device in the snapshot config replaces the
                            // current-config device with the same key, found at position
                            // deviceindex. SCSI controllers keep their current-config version.
                            // Devices present in only one of the two configs are left as they are.
                            int deviceindex = 0;

                            foreach (VirtualDevice snapdevice in snapConfigInfo.hardware.device)
                            {
                                // The position counter restarts for each snapshot device because
                                // the inner loop scans the current device array from the start.
                                deviceindex = 0;
                                foreach (VirtualDevice vmDevice in vmConfigInfo.hardware.device)
                                {
                                    if (snapdevice.key == vmDevice.key)
                                    {
                                        if (snapdevice.GetType().Name.Equals("VirtualBusLogicController") || snapdevice.GetType().Name.Equals("VirtualLsiLogicController") || snapdevice.GetType().Name.Equals("VirtualLsiLogicSASController") || snapdevice.GetType().Name.Equals("ParaVirtualSCSIController"))
                                        {
                                            break;
                                        }
                                        // Writes into vmConfigInfo's own device array, so the
                                        // config serialized below holds the snapshot's disks and
                                        // backings.
                                        vmConfigInfo.hardware.device[deviceindex] = snapdevice;
                                        break;
                                    }
                                    deviceindex++;
                                }
                            }

                            // Renaming happens only when the config is being saved and the disk
                            // list has repeated file names. In every other case the proxy list is
                            // simply a copy of the snapshot list.
                            if (bGetVMConfig && IsVMHasDuplicateFileName(SnapURL, SnapURLCount))
                            {
                                // Numbering for datastore-format names starts at 1.
                                int datastoreNumber = 1;
                                // Evaluated once over the whole path list. It chooses between
                                // datastore-format and simple renaming for every disk below, and
                                // it reads strConfigBackingFile, which must not be null on this
                                // path.
                                bool bIsVMHasMaxPathFile = IsVMHasMaxPathFile(SnapURL, strConfigBackingFile.Length);

                                // Walks the merged config in its own device order, not boot-first,
                                // with the same independent and physical-RDM filters as the second
                                // pass. proxyURL can therefore list disks in a different order
                                // from SnapURL.
                                foreach (VirtualDevice device in vmConfigInfo.hardware.device)
                                {
                                    if (device.backing != null)
                                    {
                                        if ((device.backing.GetType().Name.Equals("VirtualDiskFlatVer1BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskFlatVer2BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskSparseVer1BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskSparseVer2BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskRawDiskMappingVer1BackingInfo")) || (device.backing.GetType().Name.Equals("VirtualDiskSeSparseBackingInfo")))
                                        {
                                            if (device.backing.GetType().Name.Equals("VirtualDiskFlatVer1BackingInfo"))
                                            {
                                                VirtualDiskFlatVer1BackingInfo backing = (VirtualDiskFlatVer1BackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                {
                                                    continue;
                                                }
                                            }

                                            if (device.backing.GetType().Name.Equals("VirtualDiskFlatVer2BackingInfo"))
                                            {
                                                VirtualDiskFlatVer2BackingInfo backing = (VirtualDiskFlatVer2BackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                {
                                                    continue;
                                                }
                                            }

                                            if (device.backing.GetType().Name.Equals("VirtualDiskSparseVer1BackingInfo"))
                                            {
                                                VirtualDiskSparseVer1BackingInfo backing = (VirtualDiskSparseVer1BackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                {
                                                    continue;
                                                }
                                            }


                                            if (device.backing.GetType().Name.Equals("VirtualDiskSparseVer2BackingInfo"))
                                            {
                                                VirtualDiskSparseVer2BackingInfo backing = (VirtualDiskSparseVer2BackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                {
                                                    continue;
                                                }
                                            }


                                            if (device.backing.GetType().Name.Equals("VirtualDiskRawDiskMappingVer1BackingInfo"))
                                            {
                                                VirtualDiskRawDiskMappingVer1BackingInfo backing = (VirtualDiskRawDiskMappingVer1BackingInfo)device.backing;

                                                if ((backing.compatibilityMode == "physicalMode") || (backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                {
                                                    continue;
                                                }
                                            }

                                            if (device.backing.GetType().Name.Equals("VirtualDiskSeSparseBackingInfo"))
                                            {
                                                VirtualDiskSeSparseBackingInfo backing = (VirtualDiskSeSparseBackingInfo)device.backing;

                                                if ((backing.diskMode == "independent_nonpersistent") || (backing.diskMode == "independent_persistent"))
                                                {
                                                    continue;
                                                }

                                            }

                                            VirtualDeviceFileBackingInfo backingInfo = (VirtualDeviceFileBackingInfo)device.backing;

                                            // The directory part, up to and including the last
                                            // '/', is kept and only the file name is replaced. For
                                            // "[ds] vm/disk.vmdk" the kept prefix is "[ds] vm/".
                                            int lastSlash = backingInfo.fileName.LastIndexOf('/');

                                            // A path with no '/' is neither renamed nor added to
                                            // proxyURL, so proxyURLCount can end up below
                                            // SnapURLCount.
                                            if (lastSlash != -1)
                                            {
                                                string renamedPath;
                                                renamedPath = backingInfo.fileName.Substring(0, lastSlash + 1);

                                                string renamedFileName;

                                                if (bIsVMHasMaxPathFile)
                                                {
                                                    // datastoreNumber starts at 1 and goes up once for
                                                    // each disk renamed in datastore format, so each
                                                    // renamed disk gets a distinct number.
                                                    renamedFileName = URLDataStoreFormat(backingInfo.fileName, datastoreNumber);
                                                    ++datastoreNumber;
                                                }
                                                else
                                                {
                                                    renamedFileName = URLSimpleFormat(backingInfo.fileName);
                                                }

                                                // A null result from the formatter leaves the disk's
                                                // path unchanged and adds no proxy entry.
                                                if (renamedFileName != null)
                                                {
                                                    renamedPath += renamedFileName;

                                                    // Changing the backing in the merged config means
                                                    // the saved vmconfig.dat refers to the renamed paths
                                                    // that proxyURL lists.
                                                    backingInfo.fileName = renamedPath;
                                                    proxyURL += renamedPath;
                                                    proxyURL += '*';
                                                    proxyURLCount += 1;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With no renaming, the proxy list is the snapshot list itself,
                                // with the same boot-first order and the same count.
                                proxyURL = SnapURL;
                                proxyURLCount = SnapURLCount;
                            }

                            // The list was filled in step with SnapURL, so index i here describes
                            // the i-th '*'-terminated path.
                            datastoreType = datastoreTypeList.ToArray();
                            // The VMX path is given as a managed object reference, for example
                            // "moref=vm-42", rather than as a datastore file path.
                            VMXPath = "moref=";
                            VMXPath += VMMor.Value;
                            LogCacheMsg += " VMX Path = " + VMXPath + " formed for the VM " + VMhostName + "\n";


                            // The formatter is created even when it is not used, and it is only
                            // used when bGetVMConfig is set.
                            IFormatter formatter = new BinaryFormatter();

                            if (bGetVMConfig)
                            {
                                // The file is written as vmconfig.dat inside the directory named
                                // by strConfigBackingFile, with a backslash as separator.
                                configStream = System.IO.File.OpenWrite(strConfigBackingFile + "\\vmconfig.dat");
                                if (configStream == null)
                                    throw new Exception("Error in opening the file to store the serialized info\n");

                                // The serialized object is the merged and possibly renamed config,
                                // not the raw configuration of either the VM or the snapshot.
                                formatter.Serialize(configStream, vmConfigInfo);
                                configStream.Close();
                                LogCacheMsg += " vmconfig.dat file created for the VM" + VMhostName + "\n";

                                // Passes the caller's credentials and the ".vmx" extension on,
                                // together with the VM reference and the merged config.
                                getVMXFiles(strConfigBackingFile, VMMor, vmConfigInfo, ".vmx", ESXUserName, ESXPassword);

                            }

                            // Reached only after the path lists, the datastore types and, when
                            // requested, the saved config are all complete.
                            iRetVal = 0;
                        }
                        else
                        {
                            throw new Exception("Error in getting the Snapshot Details\n");
                        }
                    }
                }
                else
                {
                    throw new Exception("Failed to create SnapshotTaskMor\n");
                }
            }
            catch (Exception e)
            {
                // Every exception maps to -110, whatever step failed.
                iRetVal = -110;

                if (bSnapShotCreated)
                {
                    // Runs only after the snapshot reference was read. It passes the UUID,
                    // snapshot ID and VM reference that were collected before the failure.
                    FindAndDeleteBackupSnapshotEx(strVMUUID,SnapID,MorefID);
                }

                // Closes the config file if serialization or a later step threw while it was still
                // open.
                if (configStream != null)
                {
                    configStream.Close();
                }

                // When there is an inner exception, both texts are combined into a new exception
                // so that the caller sees the underlying cause.
                if (e.InnerException != null)
                {
                    Ex_Local = new Exception(e.ToString() + "\n" + "Inner:" + e.InnerException.ToString() + "\n");
                }
                else
                {
                    Ex_Local = e;
                }

            }

            return iRetVal;

        }//SnapshotVM


        /// <summary>
        /// Returns the API version from the session's about info. It returns 0 on success, -1 when
        /// there is no session, and -111 if reading the value throws, for example when about is
        /// null.
        /// </summary>
        public int GetVIVersion(out string VIVersion)
        {

            VIVersion = "";

            try
            {
                if (Service_Content != null)
                {
                    VIVersion = Service_Content.about.apiVersion;
                    return 0;
                }
                else
                {
                    return -1;
                }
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
                return -111;
            }

        }


        /// <summary>
        /// Works like GetVIVersion but returns the server's product version string rather than its
        /// API version, with the same 0, -1 and -111 codes.
        /// </summary>
        public int GetESXServerVersion(out string ESXServerVersion)
        {

            ESXServerVersion = "";

            try
            {
                if (Service_Content != null)
                {
                    ESXServerVersion = Service_Content.about.version;
                    return 0;
                }
                else
                {
                    return -1;
                }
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
                return -111;
            }

        }

        /// <summary>
        /// Wraps a volume name in square brackets, so "ds1" becomes "[ds1]". A null or empty name
        /// returns null rather than "[]".
        /// </summary>
        private string getVolumeName(string volName)
        {
            string strVolName = null;
            if ((volName != null) && (volName.Length > 0))
            {
                strVolName = '[' + (volName) + ']';
            }
            return strVolName;
        }

    }

       

}
