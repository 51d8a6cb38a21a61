// Stand-in for a VMware vSphere host, for the tests and the example; not VMware's code. It keeps
// its inventory in memory: the datacenter ha-datacenter with its VM folder, the datastores and VMs
// that it is given, their snapshots, and tasks, which finish at once. VimService reaches it by its
// Url. Over HTTP on 127.0.0.1 it serves datastore files at /folder/<path>?dcPath=&dsName= to its
// user name and password (HTTP Basic).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Threading;

namespace Vim25Api
{
    public class VimHost : IDisposable
    {
        class ManagedObject
        {
            public ManagedObjectReference mor;
            public Dictionary<string, object> props = new Dictionary<string, object>();
            public string uuid;        // a VM's BIOS UUID
            public bool toolsRunning;  // a VM's guest tools, needed to quiesce it
            public int deltas;         // a VM's snapshots taken so far, which number its delta disks
        }

        const string DatacenterName = "ha-datacenter";
        static readonly Dictionary<string, VimHost> hosts = new Dictionary<string, VimHost>();

        readonly Dictionary<string, ManagedObject> objects = new Dictionary<string, ManagedObject>();
        readonly Dictionary<string, string> datastoreFolders = new Dictionary<string, string>();
        readonly HttpListener listener = new HttpListener();
        readonly string user, password;
        readonly ManagedObjectReference vmFolder;
        int nextId;

        public readonly string Url;
        internal readonly ServiceContent Content;

        public VimHost(string user, string password, string apiVersion, string version)
        {
            this.user = user;
            this.password = password;
            Content = new ServiceContent
            {
                about = new AboutInfo { apiVersion = apiVersion, version = version },
                propertyCollector = Mor("PropertyCollector", "ha-property-collector"),
                searchIndex = Mor("SearchIndex", "ha-searchindex"),
                sessionManager = Mor("SessionManager", "ha-sessionmgr"),
            };
            ManagedObject datacenter = Add("Datacenter", "ha-datacenter", DatacenterName, null);
            vmFolder = Add("Folder", "ha-folder-vm", "vm", datacenter.mor).mor;

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            Url = "http://127.0.0.1:" + port + "/sdk";
            lock (hosts) hosts[Url] = this;
        }

        /// <summary>A datastore of the given summary.type whose files lie in the local folder.</summary>
        public ManagedObjectReference AddDatastore(string name, string type, string folder)
        {
            ManagedObject datastore = Add("Datastore", "datastore-" + ++nextId, name, null);
            datastore.props["summary"] = new DatastoreSummary { name = name, type = type };
            datastoreFolders[name] = folder;
            return Copy(datastore.mor);
        }

        public ManagedObjectReference AddVM(string name, string uuid, VirtualMachineConfigInfo config, bool toolsRunning)
        {
            ManagedObject vm = Add("VirtualMachine", "vm-" + ++nextId, name, vmFolder);
            vm.props["config"] = Copy(config);
            vm.props["snapshot"] = null;
            vm.uuid = uuid;
            vm.toolsRunning = toolsRunning;
            return Copy(vm.mor);
        }

        public void Dispose()
        {
            lock (hosts) hosts.Remove(Url);
            listener.Close();
        }

        internal static VimHost Find(string url)
        {
            lock (hosts)
            {
                VimHost host;
                if (url == null || !hosts.TryGetValue(url, out host))
                    throw new WebException("Unable to connect to the remote server " + url, WebExceptionStatus.ConnectFailure);
                return host;
            }
        }

        internal void Login(string userName, string password)
        {
            // Bad credentials throw a plain Exception whose message starts with InvalidLogin. A
            // real host instead answers with a SOAP fault carrying an InvalidLogin fault.
            if (userName != user || password != this.password)
                throw new Exception("InvalidLogin: Cannot complete login due to an incorrect user name or password.");
        }

        internal ObjectContent[] RetrieveProperties(PropertyFilterSpec[] specSet)
        {
            List<ObjectContent> contents = new List<ObjectContent>();
            foreach (PropertyFilterSpec spec in specSet)
            {
                // Only the objects listed in objectSet are read. This stub has no traversal
                // through selectSet, as the vSphere PropertyCollector has.
                foreach (ObjectSpec objectSpec in spec.objectSet)
                {
                    ManagedObject mo = Find(objectSpec.obj);
                    if (objectSpec.skip)
                        continue;
                    List<DynamicProperty> values = new List<DynamicProperty>();
                    foreach (PropertySpec propertySpec in spec.propSet)
                    {
                        if (propertySpec.type != mo.mor.type)
                            continue;
                        // PropertySpec.all is never read here, so only the pathSet paths come
                        // back, whereas vSphere returns every property when all is true.
                        foreach (string path in propertySpec.pathSet)
                        {
                            object val = Get(mo, path);
                            if (val != null)
                                values.Add(new DynamicProperty { name = path, val = val });
                        }
                    }
                    contents.Add(new ObjectContent { obj = mo.mor, propSet = values.ToArray() });
                }
            }
            return Copy(contents.ToArray());
        }

        /// <summary>
        /// Only VMs are searched, by BIOS UUID. With vmSearch false (a host search in vSphere) or
        /// instanceUuid true, this stub finds nothing, unlike vSphere, and it takes no datacenter
        /// to limit the search.
        /// </summary>
        internal ManagedObjectReference[] FindAllByUuid(string uuid, bool vmSearch, bool instanceUuid)
        {
            List<ManagedObjectReference> found = new List<ManagedObjectReference>();
            foreach (ManagedObject mo in objects.Values)
            {
                if (vmSearch && !instanceUuid && mo.mor.type == "VirtualMachine" && mo.uuid == uuid)
                    found.Add(mo.mor);
            }
            return Copy(found.ToArray());
        }

        /// <summary>
        /// The snapshot keeps a copy of the VM's config as it is now; the VM's disks then move on to
        /// new delta files (disk.vmdk to disk-000001.vmdk), and the snapshot joins the VM's tree.
        /// </summary>
        internal ManagedObjectReference CreateSnapshot(ManagedObjectReference vmMor, string name, bool quiesce)
        {
            ManagedObject vm = Find(vmMor);
            TaskInfo info = new TaskInfo { state = TaskInfoState.success };
            if (quiesce && !vm.toolsRunning)
            {
                info.state = TaskInfoState.error;
                info.error = new LocalizedMethodFault { fault = new ToolsUnavailable(), localizedMessage = "Cannot quiesce the virtual machine: its tools are not running." };
                return NewTask(info);
            }

            VirtualMachineConfigInfo config = (VirtualMachineConfigInfo)vm.props["config"];
            ManagedObject snapshot = Add("VirtualMachineSnapshot", "snapshot-" + ++nextId, null, null);
            snapshot.props["config"] = Copy(config);
            snapshot.props["vm"] = vm.mor;
            vm.deltas++;
            foreach (VirtualDevice device in config.hardware.device)
            {
                VirtualDeviceFileBackingInfo file = device.backing as VirtualDeviceFileBackingInfo;
                if (file != null)
                    file.fileName = Regex.Replace(file.fileName, @"(-\d{6})?\.vmdk$", "-" + vm.deltas.ToString("D6") + ".vmdk");
            }

            VirtualMachineSnapshotTree node = new VirtualMachineSnapshotTree { snapshot = snapshot.mor, name = name, childSnapshotList = new VirtualMachineSnapshotTree[0] };
            VirtualMachineSnapshotInfo tree = (VirtualMachineSnapshotInfo)vm.props["snapshot"];
            if (tree == null)
            {
                vm.props["snapshot"] = new VirtualMachineSnapshotInfo { rootSnapshotList = new[] { node } };
            }
            else
            {
                // With no revert, the tree is a chain whose last snapshot is the current one.
                VirtualMachineSnapshotTree current = tree.rootSnapshotList[0];
                while (current.childSnapshotList.Length > 0)
                    current = current.childSnapshotList[0];
                current.childSnapshotList = new[] { node };
            }
            info.result = snapshot.mor;
            return NewTask(info);
        }

        /// <summary>
        /// Takes no consolidate flag and leaves the VM's disks on their delta files: after the only
        /// snapshot is removed, the config still names web01-000001.vmdk. vSphere would consolidate
        /// the disks back onto their base files.
        /// </summary>
        internal ManagedObjectReference RemoveSnapshot(ManagedObjectReference snapshotMor, bool removeChildren)
        {
            ManagedObject snapshot = Find(snapshotMor);
            ManagedObject vm = Find((ManagedObjectReference)snapshot.props["vm"]);
            VirtualMachineSnapshotInfo tree = (VirtualMachineSnapshotInfo)vm.props["snapshot"];
            tree.rootSnapshotList = Remove(tree.rootSnapshotList, snapshot.mor.Value, removeChildren);
            if (tree.rootSnapshotList.Length == 0)
                vm.props["snapshot"] = null;
            objects.Remove(snapshot.mor.Value);
            return NewTask(new TaskInfo { state = TaskInfoState.success });
        }

        static VirtualMachineSnapshotTree[] Remove(VirtualMachineSnapshotTree[] list, string snapshotId, bool removeChildren)
        {
            List<VirtualMachineSnapshotTree> kept = new List<VirtualMachineSnapshotTree>();
            foreach (VirtualMachineSnapshotTree node in list)
            {
                if (node.snapshot.Value != snapshotId)
                {
                    node.childSnapshotList = Remove(node.childSnapshotList, snapshotId, removeChildren);
                    kept.Add(node);
                }
                else if (!removeChildren)
                {
                    kept.AddRange(node.childSnapshotList);
                }
            }
            return kept.ToArray();
        }

        internal static T Copy<T>(T value)
        {
            if (value == null)
                return value;
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        static ManagedObjectReference Mor(string type, string value)
        {
            return new ManagedObjectReference { type = type, Value = value };
        }

        ManagedObject Add(string type, string value, string name, ManagedObjectReference parent)
        {
            ManagedObject mo = new ManagedObject { mor = Mor(type, value) };
            if (name != null)
                mo.props["name"] = name;
            mo.props["parent"] = parent;
            objects[value] = mo;
            return mo;
        }

        ManagedObjectReference NewTask(TaskInfo info)
        {
            ManagedObject task = Add("Task", "task-" + ++nextId, null, null);
            task.props["info"] = info;
            return Copy(task.mor);
        }

        ManagedObject Find(ManagedObjectReference mor)
        {
            ManagedObject mo;
            // An unknown or mistyped reference throws a plain Exception whose message starts with
            // ManagedObjectNotFound, not the SOAP fault of that name that vSphere returns.
            if (mor == null || !objects.TryGetValue(mor.Value, out mo) || mo.mor.type != mor.type)
                throw new Exception("ManagedObjectNotFound: " + (mor == null ? "null" : mor.type + ":" + mor.Value));
            return mo;
        }

        // A property path such as "config.hardware.device": the first name is the object's
        // property, the rest are fields of its value. A path that names nothing throws.
        static object Get(ManagedObject mo, string path)
        {
            string[] names = path.Split('.');
            object val;
            // An unknown path throws a plain Exception naming InvalidProperty, where vSphere
            // returns an InvalidProperty fault.
            if (!mo.props.TryGetValue(names[0], out val))
                throw new Exception("InvalidProperty: " + path);
            for (int i = 1; i < names.Length && val != null; i++)
            {
                FieldInfo field = val.GetType().GetField(names[i]);
                if (field == null)
                    throw new Exception("InvalidProperty: " + path);
                val = field.GetValue(val);
            }
            return val;
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // Dispose closed the listener.
                }
                HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;
                string dsName = context.Request.QueryString["dsName"] ?? "";
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                string folder, file = null;
                if (identity.Name != user || identity.Password != password)
                    context.Response.StatusCode = 401;
                else if (context.Request.QueryString["dcPath"] != DatacenterName || !datastoreFolders.TryGetValue(dsName, out folder)
                    || !path.StartsWith("/folder/") || !File.Exists(file = Path.Combine(folder, path.Substring("/folder/".Length))))
                    context.Response.StatusCode = 404;
                else
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }
    }
}
