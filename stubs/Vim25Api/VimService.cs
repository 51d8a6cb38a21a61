// Stand-in for VMware's generated Vim25 web-service proxy class; not VMware's code. It has the Url
// and the methods that VCB_COM_4_0 calls. Instead of sending SOAP it hands each call to the
// stand-in VimHost listening at that Url in this process, which answers with deep copies, as a
// reply over the wire would be.
using System;

namespace Vim25Api
{
    public class VimService
    {
        // The host that this client has logged in to: the session.
        VimHost session;

        public string Url { get; set; }

        VimHost Host(bool needsSession)
        {
            VimHost host = VimHost.Find(Url);
            if (needsSession && session != host)
                throw new Exception("NotAuthenticated: the session is not authenticated.");
            return host;
        }

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            return VimHost.Copy(Host(false).Content);
        }

        public void Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            VimHost host = Host(false);
            host.Login(userName, password);
            session = host;
        }

        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
        {
            return Host(true).RetrieveProperties(specSet);
        }

        public ManagedObjectReference[] FindAllByUuid(ManagedObjectReference _this, ManagedObjectReference datacenter, string uuid, bool vmSearch, bool instanceUuid, bool instanceUuidSpecified)
        {
            return Host(true).FindAllByUuid(uuid, vmSearch, instanceUuid);
        }

        public ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce)
        {
            return Host(true).CreateSnapshot(_this, name, quiesce);
        }

        public ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool consolidate, bool consolidateSpecified)
        {
            return Host(true).RemoveSnapshot(_this, removeChildren);
        }
    }
}
