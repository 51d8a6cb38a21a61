// Stand-in for the data types of VMware's generated Vim25 proxy: the vSphere API's names and
// public fields, only those that VCB_COM_4_0 and the stand-in host use. Not VMware's code.
using System;

namespace Vim25Api
{
    [Serializable] public class ManagedObjectReference { public string type; public string Value; }

    [Serializable] public class AboutInfo { public string apiVersion; public string version; }

    [Serializable]
    public class ServiceContent
    {
        public AboutInfo about;
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference searchIndex;
        public ManagedObjectReference sessionManager;
    }

    [Serializable] public class PropertySpec { public string type; public bool all; public bool allSpecified; public string[] pathSet; }

    [Serializable] public class ObjectSpec { public ManagedObjectReference obj; public bool skip; }

    [Serializable] public class PropertyFilterSpec { public PropertySpec[] propSet; public ObjectSpec[] objectSet; }

    [Serializable] public class DynamicProperty { public string name; public object val; }

    [Serializable] public class ObjectContent { public ManagedObjectReference obj; public DynamicProperty[] propSet; }

    [Serializable] public enum TaskInfoState { queued, running, success, error }

    [Serializable] public class TaskInfo { public TaskInfoState state; public LocalizedMethodFault error; public object result; }

    [Serializable] public class LocalizedMethodFault { public MethodFault fault; public string localizedMessage; }

    /// <summary>
    /// This stub has no fields, while in the vSphere API MethodFault carries faultCause and
    /// faultMessage.
    /// </summary>
    [Serializable] public class MethodFault { }

    [Serializable] public class ToolsUnavailable : MethodFault { }

    [Serializable] public class VirtualMachineConfigInfo { public VirtualMachineFileInfo files; public VirtualHardware hardware; }

    [Serializable] public class VirtualMachineFileInfo { public string vmPathName; }

    [Serializable] public class VirtualHardware { public VirtualDevice[] device; }

    [Serializable] public class VirtualDevice { public int key; public VirtualDeviceBackingInfo backing; public int controllerKey; public int unitNumber; }

    [Serializable] public class VirtualController : VirtualDevice { public int busNumber; }

    [Serializable] public class VirtualIDEController : VirtualController { }

    [Serializable] public class VirtualBusLogicController : VirtualController { }

    /// <summary>
    /// This stub derives straight from VirtualController. In the vSphere API the BusLogic,
    /// LsiLogic, LsiLogicSAS and ParaVirtual controllers derive from VirtualSCSIController, so a
    /// type test against that class has no counterpart here.
    /// </summary>
    [Serializable] public class VirtualLsiLogicController : VirtualController { }

    [Serializable] public class VirtualLsiLogicSASController : VirtualController { }

    [Serializable] public class ParaVirtualSCSIController : VirtualController { }

    [Serializable] public class VirtualDeviceBackingInfo { }

    [Serializable] public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo { public string fileName; public ManagedObjectReference datastore; }

    [Serializable] public class VirtualDiskFlatVer1BackingInfo : VirtualDeviceFileBackingInfo { public string diskMode; }

    [Serializable] public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo { public string diskMode; }

    [Serializable] public class VirtualDiskSparseVer1BackingInfo : VirtualDeviceFileBackingInfo { public string diskMode; }

    [Serializable] public class VirtualDiskSparseVer2BackingInfo : VirtualDeviceFileBackingInfo { public string diskMode; }

    [Serializable] public class VirtualDiskSeSparseBackingInfo : VirtualDeviceFileBackingInfo { public string diskMode; }

    [Serializable] public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo { public string diskMode; public string compatibilityMode; }

    [Serializable] public class DatastoreSummary { public string name; public string type; }

    [Serializable] public class VirtualMachineSnapshotInfo { public VirtualMachineSnapshotTree[] rootSnapshotList; }

    [Serializable] public class VirtualMachineSnapshotTree { public ManagedObjectReference snapshot; public string name; public VirtualMachineSnapshotTree[] childSnapshotList; }
}
