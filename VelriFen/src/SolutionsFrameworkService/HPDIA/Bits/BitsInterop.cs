/*
 * COM interop declarations of the Background Intelligent Transfer Service (bits.h), in the
 * vtable order the Windows SDK gives. Where the BITS service is absent, creating
 * BackgroundCopyManager throws and WebDownloader downloads with WebClient instead.
 */
using System;
using System.Runtime.InteropServices;

namespace SolutionsFrameworkService.HPDIA.Bits
{
    /// <summary>
    /// CoClass lets code write new BackgroundCopyManager() on this interface. The runtime then
    /// activates the class below and hands it back as this interface, which repeats the Guid of
    /// IBackgroundCopyManager.
    /// </summary>
    [ComImport, Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C"), CoClass(typeof(BackgroundCopyManagerClass))]
    public interface BackgroundCopyManager : IBackgroundCopyManager
    {
    }

    /// <summary>
    /// This Guid is the class ID that COM activates. The class needs no members because every call
    /// goes through the interfaces.
    /// </summary>
    [ComImport, Guid("4991D34B-80A1-4291-83B6-3328366B9097"), ClassInterface(ClassInterfaceType.None)]
    public class BackgroundCopyManagerClass
    {
    }

    /// <summary>
    /// Calls are dispatched by slot position, not by name. Adding, removing or reordering a member
    /// sends every later call to the wrong native method.
    /// </summary>
    [ComImport, Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyManager
    {
        /// <summary>
        /// Returns the new job's ID and the job itself. A new job stays suspended while files are
        /// added and starts transferring only after Resume.
        /// </summary>
        void CreateJob([MarshalAs(UnmanagedType.LPWStr)] string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);
        void GetJob(ref Guid jobID, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);
        /// <summary>
        /// The enumerator comes back as a plain COM object, and dwFlags chooses whose jobs are
        /// listed.
        /// </summary>
        void EnumJobs(uint dwFlags, [MarshalAs(UnmanagedType.IUnknown)] out object ppEnum);
        /// <summary>
        /// UnmanagedType.Error marshals the int as an HRESULT, and LanguageId picks the language of
        /// the text.
        /// </summary>
        void GetErrorDescription([MarshalAs(UnmanagedType.Error)] int hResult, uint LanguageId, [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);
    }

    [ComImport, Guid("37668D37-507E-4160-9316-26306D150B12"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyJob
    {
        /// <summary>
        /// pFileSet is a raw pointer, so the caller must marshal cFileCount file entries into
        /// unmanaged memory itself.
        /// </summary>
        void AddFileSet(uint cFileCount, IntPtr pFileSet);
        void AddFile([MarshalAs(UnmanagedType.LPWStr)] string RemoteUrl, [MarshalAs(UnmanagedType.LPWStr)] string LocalName);
        void EnumFiles([MarshalAs(UnmanagedType.IUnknown)] out object pEnum);
        void Suspend();
        void Resume();
        void Cancel();
        /// <summary>
        /// Downloaded files appear under their local names only after Complete; Cancel discards
        /// them instead.
        /// </summary>
        void Complete();
        void GetId(out Guid pVal);
        void GetType(out BG_JOB_TYPE pVal);
        void GetProgress(out _BG_JOB_PROGRESS pVal);
        void GetTimes(out _BG_JOB_TIMES pVal);
        void GetState(out BG_JOB_STATE pVal);
        void GetError([MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyError ppError);
        void GetOwner([MarshalAs(UnmanagedType.LPWStr)] out string pVal);
        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string Val);
        void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string pVal);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string Val);
        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] out string pVal);
        void SetPriority(BG_JOB_PRIORITY Val);
        void GetPriority(out BG_JOB_PRIORITY pVal);
        void SetNotifyFlags(uint Val);
        void GetNotifyFlags(out uint pVal);
        void SetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] object Val);
        void GetNotifyInterface([MarshalAs(UnmanagedType.IUnknown)] out object pVal);
        void SetMinimumRetryDelay(uint Seconds);
        void GetMinimumRetryDelay(out uint Seconds);
        /// <summary>
        /// Sets how many seconds BITS keeps retrying after a transient error without progress
        /// before the job enters the error state.
        /// </summary>
        void SetNoProgressTimeout(uint Seconds);
        void GetNoProgressTimeout(out uint Seconds);
        void GetErrorCount(out uint Errors);
        /// <summary>
        /// Both lists are used only with BG_JOB_PROXY_USAGE_OVERRIDE and must be null with the
        /// other usages.
        /// </summary>
        void SetProxySettings(BG_JOB_PROXY_USAGE ProxyUsage, [MarshalAs(UnmanagedType.LPWStr)] string ProxyList, [MarshalAs(UnmanagedType.LPWStr)] string ProxyBypassList);
        void GetProxySettings(out BG_JOB_PROXY_USAGE pProxyUsage, [MarshalAs(UnmanagedType.LPWStr)] out string pProxyList, [MarshalAs(UnmanagedType.LPWStr)] out string pProxyBypassList);
        void TakeOwnership();
    }

    [ComImport, Guid("19C613A0-FCB8-4F28-81AE-897C3D078F81"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBackgroundCopyError
    {
        /// <summary>
        /// Gives where the error arose and its HRESULT, which the manager's GetErrorDescription can
        /// turn into text.
        /// </summary>
        void GetError(out BG_ERROR_CONTEXT pContext, [MarshalAs(UnmanagedType.Error)] out int pCode);
        void GetFile([MarshalAs(UnmanagedType.IUnknown)] out object pVal);
        void GetErrorDescription(uint LanguageId, [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);
        void GetErrorContextDescription(uint LanguageId, [MarshalAs(UnmanagedType.LPWStr)] out string pContextDescription);
        void GetProtocol([MarshalAs(UnmanagedType.LPWStr)] out string pProtocol);
    }

    /// <summary>
    /// Each enum below counts up from 0, so its members must keep this order to match the integers
    /// BITS passes.
    /// </summary>
    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD = 0,
        BG_JOB_TYPE_UPLOAD,
        BG_JOB_TYPE_UPLOAD_REPLY,
    }

    public enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND = 0,
        BG_JOB_PRIORITY_HIGH,
        BG_JOB_PRIORITY_NORMAL,
        BG_JOB_PRIORITY_LOW,
    }

    /// <summary>
    /// BITS retries TRANSIENT_ERROR by itself. ERROR waits for Resume or Cancel, and TRANSFERRED
    /// waits for Complete, which moves the job to ACKNOWLEDGED.
    /// </summary>
    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED = 0,
        BG_JOB_STATE_CONNECTING,
        BG_JOB_STATE_TRANSFERRING,
        BG_JOB_STATE_SUSPENDED,
        BG_JOB_STATE_ERROR,
        BG_JOB_STATE_TRANSIENT_ERROR,
        BG_JOB_STATE_TRANSFERRED,
        BG_JOB_STATE_ACKNOWLEDGED,
        BG_JOB_STATE_CANCELLED,
    }

    public enum BG_ERROR_CONTEXT
    {
        BG_ERROR_CONTEXT_NONE = 0,
        BG_ERROR_CONTEXT_UNKNOWN,
        BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER,
        BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION,
        BG_ERROR_CONTEXT_LOCAL_FILE,
        BG_ERROR_CONTEXT_REMOTE_FILE,
        BG_ERROR_CONTEXT_GENERAL_TRANSPORT,
        BG_ERROR_CONTEXT_REMOTE_APPLICATION,
    }

    public enum BG_JOB_PROXY_USAGE
    {
        BG_JOB_PROXY_USAGE_PRECONFIG = 0,
        BG_JOB_PROXY_USAGE_NO_PROXY,
        BG_JOB_PROXY_USAGE_OVERRIDE,
        BG_JOB_PROXY_USAGE_AUTODETECT,
    }

    /// <summary>
    /// Sequential layout keeps the declared field order, and ulong and uint keep the native 64- and
    /// 32-bit widths.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct _BG_JOB_PROGRESS
    {
        /// <summary>
        /// BytesTotal can be BG_SIZE_UNKNOWN (ulong.MaxValue) until the sizes are known, so check
        /// it before computing a percentage. For example, 512 of 2048 bytes gives 512 * 100 / 2048
        /// = 25.
        /// </summary>
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public uint FilesTotal;
        public uint FilesTransferred;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct _BG_JOB_TIMES
    {
        /// <summary>
        /// FILETIME counts 100-nanosecond intervals since 1601 UTC, split into low and high 32-bit
        /// halves.
        /// </summary>
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ModificationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME TransferCompletionTime;
    }
}
