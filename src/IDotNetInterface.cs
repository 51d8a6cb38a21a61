/*
 * Declares the COM-visible contract, under a fixed interface GUID, that VCB_COM_4_0 implements.
 * Each method returns an int status and hands its results back through out parameters, with most
 * strings marshaled as null-terminated UTF-16 (LPWStr).
 */
using System;

using System.Runtime.InteropServices;

namespace VCB_COM_4_0
{
    /// <summary>
    /// The COM interface through which the native backup engine calls VCB_COM_4_0.
    /// </summary>
    [ComVisible(true)]
    [Guid("043dd5fd-7eea-4132-9c85-05d9b53881e2")]
    public interface IDotNetInterface
    {
        int Connect([MarshalAs(UnmanagedType.LPWStr)] string ESXServerURL, [MarshalAs(UnmanagedType.LPWStr)] string ESXUserName, [MarshalAs(UnmanagedType.LPWStr)] string ESXPassword);

        /// <summary>
        /// VMXPath has no MarshalAs, so it takes the default COM string marshaling (BSTR), unlike
        /// the other out strings. datastoreType comes back as a C-style array of 32-bit ints.
        /// </summary>
        int SnapshotVM(int jobID, int sessionID,[MarshalAs(UnmanagedType.LPWStr)] string ESXUserName, [MarshalAs(UnmanagedType.LPWStr)] string ESXPassword, [MarshalAs(UnmanagedType.LPWStr)] string strVMUUID, [MarshalAs(UnmanagedType.LPWStr)] string VMhostName, [MarshalAs(UnmanagedType.LPWStr)] string strConfigBackingFile, bool bGetVMConfig, [MarshalAs(UnmanagedType.LPWStr)] out string SnapURL, [MarshalAs(UnmanagedType.LPWStr)] out string SnapID, out int SnapURLCount, out string VMXPath, [MarshalAs(UnmanagedType.LPWStr)] out string MorefID,out int countofVMwithUUID, out int foundHostName, [MarshalAs(UnmanagedType.LPWStr)] out string proxyURL, out int proxyURLCount, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4)] out int[] datastoreType);

        int FindAndDeleteBackupSnapshotEx([MarshalAs(UnmanagedType.LPWStr)] string strVMUUID, [MarshalAs(UnmanagedType.LPWStr)] string SnapID, [MarshalAs(UnmanagedType.LPWStr)] string MorefID);

        int GetVIVersion(out string VIVersion);

        int GetESXServerVersion(out string ESXServerVersion);
    }
}
